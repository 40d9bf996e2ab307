/*
 * Drives the main form through reflection on its private fields and methods. Each form starts from
 * a fresh temporary directory holding a config file with the chosen port. Listening tells whether
 * anything accepts on a port. Tests that need window events run the form in its own message loop
 * through RunLoop, whose steps fire from a timer on the form's thread. The other tests call the
 * form directly from the test thread.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Soap;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static SmileProxy.Tests.Helpers;

namespace SmileProxy.Tests
{
	/// <summary> FormMain: 通知アイコンのメニュー、ポート、設定、ウィンドウ </summary>
	public class FormMainTests
	{
		[Fact]
		public void StatusMenuStopsAndStartsTheListener()
		{
			int port = FreePort();
			FormMain form = NewForm(port);
			try {
				MenuItem status = Get<MenuItem>(form, "menuStatus");
				Assert.True(Listening(port));
				// Waits for the worker started by the probe connection above before stopping, so
				// no half-finished thread is aborted.
				Settle(Get<Listener>(form, "_Listener"));
				status.PerformClick();
				// Stopping switches the menu text to 開始, and starting switches it back to 停止.
				Assert.Equal("開始", status.Text);
				Assert.False(Listening(port));
				status.PerformClick();
				Assert.Equal("停止", status.Text);
				Assert.True(Listening(port));
			} finally {
				Close(form);
			}
		}

		[Fact]
		public void PortBoxSetsThePortOfTheNextStartWithinRange()
		{
			int port = FreePort();
			int next = FreePort();
			FormMain form = NewForm(port);
			try {
				TextBox box = Get<NumericTextBox>(form, "TextPort");
				box.Text = next.ToString();
				// 範囲外・空・数値以外は無視される
				box.Text = "1024";
				box.Text = "";
				box.Text = "12a";
				MenuItem status = Get<MenuItem>(form, "menuStatus");
				// A stop followed by a start picks up the port from the box.
				status.PerformClick();
				status.PerformClick();
				Assert.True(Listening(next));
				Assert.False(Listening(port));
			} finally {
				Close(form);
			}
		}

		/// <summary>
		/// Exposes the protected OnKeyPress so a character can be fed in directly; Handled set to
		/// true means the box swallowed it.
		/// </summary>
		class KeyProbe : NumericTextBox
		{
			public bool Refuses(char c)
			{
				KeyPressEventArgs e = new KeyPressEventArgs(c);
				OnKeyPress(e);
				return e.Handled;
			}
		}

		[Fact]
		public void NumericTextBoxLetsOnlyDigitsAndBackspaceThrough()
		{
			using (KeyProbe box = new KeyProbe()) {
				Assert.False(box.Refuses('0'));
				Assert.False(box.Refuses('9'));
				// Backspace must pass so typed digits can be deleted.
				Assert.False(box.Refuses('\b'));
				Assert.True(box.Refuses('a'));
				Assert.True(box.Refuses('-'));
			}
		}

		[Fact]
		public void SavedSettingsAreUsedByTheNextStart()
		{
			int port = FreePort();
			FormMain form = NewForm(FreePort());
			Get<NumericTextBox>(form, "TextPort").Text = port.ToString();
			// Saving writes SmileProxyConfig.xml to the current directory, which the next FormMain
			// reads because no new temporary directory is entered in between.
			form.SystemConfigSerialize();
			Close(form);

			form = new FormMain();
			// The rebuilt form listens on the saved port without any click.
			Assert.True(Listening(port));
			// Turning AutoStart off and saving makes the third form come up stopped.
			Get<SystemConfig>(form, "_SystemConfig").AutoStart = false;
			form.SystemConfigSerialize();
			Close(form);

			form = new FormMain();
			try {
				Assert.Equal("開始", Get<MenuItem>(form, "menuStatus").Text);
				Assert.False(Listening(port));
			} finally {
				Close(form);
			}
		}

		/// <summary> port を設定した FormMain のメッセージループを別スレッドで回し、0.5 秒ごとに steps を一つずつ実行する </summary>
		static bool RunLoop(int port, params System.Action<FormMain>[] steps)
		{
			Thread thread = new Thread(() => {
				// The form is created on the thread that runs its loop.
				FormMain form = NewForm(port);
				int i = 0;
				System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 500 };
				// Each tick runs the next step and does nothing once all have run, so the last
				// step must end the loop or Join times out.
				timer.Tick += (s, e) => {
					if (i < steps.Length) {
						steps[i++](form);
					}
				};
				timer.Start();
				Application.Run(form);
			});
			thread.IsBackground = true;
			// Windows Forms needs an STA thread, and the background flag keeps a hung loop from
			// holding the process open.
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			// True only if Application.Run returned within 20 seconds.
			return thread.Join(20000);
		}

		[Fact]
		public void CloseAndMinimizeHideTheWindowAndDoubleClickShowsIt()
		{
			// 最小化にはウィンドウマネージャが要る
			Process wm = Process.Start("icewm");
			// Gives the window manager a second to come up before any form is shown.
			Thread.Sleep(1000);
			bool closed = false, shown = false, minimized = false;
			try {
				// The first loop closes the window, which should hide it without disposing it,
				// then double-clicks the tray icon to show it again. The second loop minimizes the
				// window and checks that it hid. Results go into locals and are asserted after
				// both loops.
				RunLoop(FreePort(),
					form => { form.Close(); closed = !form.Visible && !form.IsDisposed; Call(form, "notifyIcon1_DoubleClick", null, System.EventArgs.Empty); },
					form => { shown = form.Visible; Call(form, "Exit"); });
				RunLoop(FreePort(),
					form => form.WindowState = FormWindowState.Minimized,
					form => { minimized = !form.Visible; Call(form, "Exit"); });
				Assert.True(closed, "閉じるボタンで隠れない");
				Assert.True(shown, "ダブルクリックで表示されない");
				Assert.True(minimized, "最小化で隠れない");
			} finally {
				wm.Kill();
			}
		}

		[Fact]
		public void ExitMenuEndsTheMessageLoopAndSavesThePort()
		{
			int port = FreePort();
			Assert.True(RunLoop(FreePort(), form => {
				Get<NumericTextBox>(form, "TextPort").Text = port.ToString();
				Get<MenuItem>(form, "menuExit").PerformClick();
			}), "終了 で Application.Run が終わらない");
			// The exit click must have saved the port typed just before it into the config of the
			// loop's temporary directory, which is still the current one.
			using (FileStream fs = File.OpenRead("SmileProxyConfig.xml")) {
				Assert.Equal(port, ((SystemConfig)new SoapFormatter().Deserialize(fs)).Port);
			}
		}
	}
}
