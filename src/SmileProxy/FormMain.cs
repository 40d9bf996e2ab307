/*
 * Runs the tray application that owns the proxy listener. The form shows the listening port, the
 * tray menu starts, stops or exits, and settings are loaded from SmileProxyConfig.xml at start and
 * written back on exit. Closing the window only hides it unless a session end or the Exit menu has
 * set _SystemShutdown, the flag that lets the form really close. The listener is created only in
 * ListenerStart, and ListenerStart and ListenerStop keep the menu text and tray icon in step with
 * it.
 */
using System;
using System.IO;
using System.Resources;
using System.Threading;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Soap;
using System.Drawing;
using System.Windows.Forms;

namespace SmileProxy
{
	/// <summary> メインウィンドウ </summary>
	public class FormMain : Form
	{
		private System.Windows.Forms.NotifyIcon notifyIcon1;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label1;
		private NumericTextBox TextPort;
		private System.Windows.Forms.ContextMenu menuNotify;
		private System.Windows.Forms.MenuItem menuStatus;
		private System.Windows.Forms.MenuItem menuExit;

		//--------------------
		// Windows 通知
		//--------------------
		enum WindowsMessage
		{
			QueryEndSession = 0x0011,
			EndSession = 0x0016,
		}
		protected override void WndProc(ref Message m)
		{
			// These messages arrive when the user logs off or shuts down. Setting the flag here
			// lets FormMain_Closing allow the close instead of cancelling it.
			if (m.Msg == (int)WindowsMessage.QueryEndSession || m.Msg == (int)WindowsMessage.EndSession) {
				_SystemShutdown = true;
			}
			base.WndProc(ref m);
		}

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main()
		{
			// The named mutex allows one running instance. A second launch fails WaitOne(0) at
			// once and returns without showing a form.
			Mutex mu = new Mutex(false, "SmileProxy");
			if (mu.WaitOne(0, false)) {
				Application.Run(new FormMain());
			}
			// Keeps the mutex reachable until Run returns, so it cannot be collected while this
			// instance is running.
			GC.KeepAlive(mu);
		}

		private System.ComponentModel.IContainer components;

		//--------------------
		// フィールド
		//--------------------

		// 通知アイコン
		private Icon _NotifyIconStart = null;
		private Icon _NotifyIconStop = null;

		// システムがシャットダウンした場合
		private bool _SystemShutdown = false;

		// システム設定
		private SystemConfig _SystemConfig = null;
		private string _SystemConfigFile = "SmileProxyConfig.xml";

		// リスナー
		private Listener _Listener = null;

		#region コンストラクタ
		public FormMain()
		{
			InitializeComponent();

			// システム設定の復元
			_SystemConfig = new SystemConfig();
			SystemConfigDeserialize();
			// The port text is set after deserializing so that it shows the saved port rather than
			// the designer's default.
			TextPort.Text = _SystemConfig.Port.ToString();

			Assembly assembly = null;
			try {
				assembly = Assembly.GetExecutingAssembly();
				// The start and stop icons are loaded once from embedded resources and are swapped
				// by ListenerStart and ListenerStop.
				_NotifyIconStart = new Icon(assembly.GetManifestResourceStream("SmileProxy.Icon1.ico"));
				_NotifyIconStop = new Icon(assembly.GetManifestResourceStream("SmileProxy.Icon2.ico"));
			} finally {
				assembly = null;
			}

			// リスナー開始
			try {
				if (_SystemConfig.AutoStart) {
					ListenerStart();
				} else {
					ListenerStop();
				}
			} catch {
				// Any failure while starting, such as the port already being bound, leaves the
				// listener stopped with the stopped icon and menu text instead of ending the
				// program.
				ListenerStop();
			}
		}
		#endregion
		#region デストラクタ
		protected override void Dispose(bool disposing)
		{
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		#endregion
		#region InitializeComponent()
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormMain));
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.label1 = new System.Windows.Forms.Label();
			this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
			this.TextPort = new NumericTextBox();
			this.menuNotify = new System.Windows.Forms.ContextMenu();
			this.menuStatus = new System.Windows.Forms.MenuItem();
			this.menuExit = new System.Windows.Forms.MenuItem();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();

			// groupBox1
			this.groupBox1.BackColor = System.Drawing.Color.MintCream;
			this.groupBox1.Controls.Add(this.TextPort);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Location = new System.Drawing.Point(24, 24);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(296, 64);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;

			// label1
			this.label1.Location = new System.Drawing.Point(16, 24);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(72, 24);
			this.label1.TabIndex = 0;
			this.label1.Text = "Lisning Port";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

			// notifyIcon1
			this.notifyIcon1.ContextMenu = this.menuNotify;
			this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
			this.notifyIcon1.Text = "SmileProxy";
			this.notifyIcon1.Visible = true;
			this.notifyIcon1.DoubleClick += new System.EventHandler(this.notifyIcon1_DoubleClick);

			// TextPort
			this.TextPort.Location = new System.Drawing.Point(96, 24);
			this.TextPort.Name = "TextPort";
			this.TextPort.Size = new System.Drawing.Size(56, 19);
			this.TextPort.TabIndex = 1;
			this.TextPort.Text = "9999";
			this.TextPort.TextChanged += new System.EventHandler(TextPort_TextChanged);

			// MenuNotify
			this.menuNotify.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuStatus,
				this.menuExit});

			// menuStatus
			this.menuStatus.Index = 0;
			this.menuStatus.Text = "開始";
			this.menuStatus.Click += new System.EventHandler(this.menuStatus_Click);

			// menuExit
			this.menuExit.Index = 1;
			this.menuExit.Text = "終了";
			this.menuExit.Click += new System.EventHandler(this.menuExit_Click);

			// FormMain
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.BackColor = System.Drawing.Color.MidnightBlue;
			this.ClientSize = new System.Drawing.Size(338, 111);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Name = "FormMain";
			this.Text = "SmileProxy";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.FormMain_Closing);
			this.SizeChanged += new System.EventHandler(this.FormMain_SizeChanged);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary> フォームが閉じられた </summary>
		private void FormMain_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Only a session end or Exit lets the close proceed, and the tray icon is hidden and
			// disposed so it does not linger. Otherwise the close is cancelled and the window is
			// just hidden.
			if (_SystemShutdown) {
				notifyIcon1.Visible = false;
				notifyIcon1.Dispose();
			} else {
				e.Cancel = true;
				this.Visible = false;
			}
		}

		/// <summary> サイズが変更された </summary>
		private void FormMain_SizeChanged(object sender, EventArgs e)
		{
			// Minimizing hides the window so the program lives only in the tray; double-clicking
			// the icon brings it back.
			if (this.Visible && this.WindowState == FormWindowState.Minimized) {
				this.Visible = false;
			}
		}

		#region システム設定をシリアライズ
		public void SystemConfigSerialize()
		{
			SoapFormatter soap = new SoapFormatter();
			Stream stream = null;
			try {
				// FileMode.Create truncates any old file, so the file holds just the current
				// SystemConfig.
				stream = new FileStream(_SystemConfigFile, FileMode.Create);
				soap.Serialize(stream, _SystemConfig);
			} finally {
				if (stream != null) {
					stream.Close();
					stream = null;
				}
			}
		}
		#endregion
		#region システム設定をデシリアライズ
		public void SystemConfigDeserialize()
		{
			SoapFormatter soap = new SoapFormatter();
			Stream stream = null;
			try {
				// With no settings file, the existing or default SystemConfig (port 9999, auto
				// start on) is kept.
				if (!File.Exists(_SystemConfigFile)) {
					if (_SystemConfig == null) {
						_SystemConfig = new SystemConfig();
					}
					return;
				}
				stream = new FileStream(_SystemConfigFile, FileMode.Open);
				_SystemConfig = (SystemConfig)soap.Deserialize(stream);
			} finally {
				if (stream != null) {
					stream.Close();
					stream = null;
				}
			}
		}
		#endregion
		#region イベントハンドラ

		/// <summary> 通知アイコンがダブルクリックされた </summary>
		private void notifyIcon1_DoubleClick(object sender, EventArgs e)
		{
			this.Visible = true;
			if (this.WindowState == FormWindowState.Minimized) {
				this.WindowState = FormWindowState.Normal;
			}
			this.Activate();
		}

		/// <summary> 終了メニューがクリックされた </summary>
		private void menuExit_Click(object sender, System.EventArgs e)
		{
			Exit();
		}

		/// <summary> プログラムを終了する </summary>
		private void Exit()
		{
			// The listener is stopped and settings are saved before Application.Exit. Settings are
			// written only here, so a port typed into the box is kept only when the program exits
			// through this menu.
			ListenerStop();
			SystemConfigSerialize();
			// 閉じるボタンと区別し、フォームを閉じさせる
			_SystemShutdown = true;
			Application.Exit();
		}

		/// <summary> 開始メニューがクリックされた </summary>
		private void menuStatus_Click(object sender, System.EventArgs e)
		{
			if (_Listener == null) {
				ListenerStart();
			} else {
				ListenerStop();
			}
		}

		/// <summary> リッスン開始 </summary>
		private void ListenerStart()
		{
			// Any running listener is stopped first so that its port is released before the new
			// one binds.
			ListenerStop();
			_Listener = new Listener(_SystemConfig.Port);
			_Listener.Start();
			menuStatus.Text = "停止";
			notifyIcon1.Icon = _NotifyIconStart;
		}

		/// <summary> リッスン終了 </summary>
		private void ListenerStop()
		{
			if (_Listener != null) {
				if (_Listener.IsStarted) {
					_Listener.Stop();
				}
				_Listener = null;
			}
			menuStatus.Text = "開始";
			notifyIcon1.Icon = _NotifyIconStop;
		}

		/// <summary> ポートテキストボックスのテキストが変更された </summary>
		private void TextPort_TextChanged(object sender, EventArgs e)
		{
			// Only non-empty text that parses to a port in 1025–65535 is stored: "80" is ignored
			// and "8080" is stored. The running listener is not restarted, so a new port takes
			// effect on the next start.
			if (TextPort.Text == "") {
				return;
			}
			int port;
			if (!int.TryParse(TextPort.Text, out port)) {
				return;
			}
			if (port <= 1024 || 65535 < port) {
				return;
			}
			_SystemConfig.Port = port;
		}
		#endregion
	}
}
