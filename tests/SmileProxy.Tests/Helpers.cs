/*
 * Shared plumbing for the tests: temporary working directories, free ports, running a Listener
 * around a test body, reflection access to private members, and raw TCP clients that talk to the
 * proxy. It also holds Origin, a minimal origin server that records what the proxy forwarded. The
 * current directory is process-wide, so each EnterTempDir changes it for the whole test run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Soap;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// フォームを二つのスレッドで同時に作ると libgdiplus が落ちるため、並列実行しない
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmileProxy.Tests
{
	/// <summary> テスト共通の手続き </summary>
	static class Helpers
	{
		/// <summary> 新しい一時フォルダをカレントにする (設定ファイルと cache/ はカレントに置かれる) </summary>
		public static string EnterTempDir()
		{
			// The N format gives 32 hex digits without hyphens, so each call creates a new
			// directory.
			string dir = Path.Combine(Path.GetTempPath(), "SmileProxyTest-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			Environment.CurrentDirectory = dir;
			return dir;
		}

		public static int FreePort()
		{
			// Port 0 lets the system pick a free port, which is read back and then released for
			// the caller to bind.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary> 空いたポートで Listener を動かし、そのポートで body を実行する </summary>
		public static void Through(Action<int> body)
		{
			int port = FreePort();
			Listener listener = new Listener(port);
			listener.Start();
			try {
				body(port);
			} finally {
				// Workers are joined before Stop even when body throws.
				Settle(listener);
				listener.Stop();
			}
		}

		/// <summary> ワーカースレッドが終わるのを待つ (Mono は終わりかけのスレッドを Abort すると落ちることがある) </summary>
		public static void Settle(Listener listener)
		{
			if (listener != null && listener.IsStarted) {
				// Reads the listener's private worker list by reflection and gives each thread up
				// to 10 seconds.
				foreach (Thread thread in Get<ArrayList>(listener, "_WorkerThreads")) {
					thread.Join(10000);
				}
			}
		}

		/// <summary> dir に port の設定ファイルを置く </summary>
		public static void WriteConfig(string dir, int port)
		{
			using (FileStream fs = File.Create(Path.Combine(dir, "SmileProxyConfig.xml"))) {
				new SoapFormatter().Serialize(fs, new SystemConfig { Port = port });
			}
		}

		/// <summary> 一時フォルダで port を設定した FormMain を作る </summary>
		public static FormMain NewForm(int port)
		{
			WriteConfig(EnterTempDir(), port);
			return new FormMain();
		}

		public static T Get<T>(object o, string name)
		{
			// A misspelled name makes GetField return null, and the call then throws
			// NullReferenceException.
			return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
		}

		public static void Call(object o, string name, params object[] args)
		{
			// args are passed as the method's parameters, so a parameterless method is called with
			// none.
			o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
		}

		/// <summary> フォームのリスナーを止めて破棄する </summary>
		public static void Close(FormMain form)
		{
			// Workers finish first, then the listener is stopped through the form's own method,
			// and only then is the form disposed.
			Settle(Get<Listener>(form, "_Listener"));
			Call(form, "ListenerStop");
			form.Dispose();
		}

		public static bool Listening(int port)
		{
			try {
				using (TcpClient c = new TcpClient("127.0.0.1", port)) {
					// プロキシが接続を閉じるまで待つ (ワーカーは登録され、仕事を終えている)
					c.ReceiveTimeout = 10000;
					// Closing the send side tells the proxy no request is coming, and Read blocks
					// until the proxy closes. A refused connection raises SocketException, which
					// means nothing listens on the port.
					c.Client.Shutdown(SocketShutdown.Send);
					c.GetStream().Read(new byte[1], 0, 1);
					return true;
				}
			} catch (SocketException) {
				return false;
			}
		}

		/// <summary> プロキシにリクエストを送り、切断されるまでの応答を返す </summary>
		public static byte[] Ask(int proxyPort, string request)
		{
			using (TcpClient c = new TcpClient("127.0.0.1", proxyPort)) {
				c.ReceiveTimeout = 10000;
				NetworkStream ns = c.GetStream();
				byte[] data = Encoding.ASCII.GetBytes(request);
				ns.Write(data, 0, data.Length);
				MemoryStream ms = new MemoryStream();
				// CopyTo runs until the proxy closes, so the result is the whole reply, or empty
				// if nothing was written.
				ns.CopyTo(ms);
				return ms.ToArray();
			}
		}
	}

	/// <summary> テスト内のオリジンサーバー: 接続ごとにヘッダを受け取り Answer を返して切断する </summary>
	class Origin : IDisposable
	{
		private TcpListener _Listener;
		/// <summary>
		/// Answer may be replaced between connections, and each connection sends the value current
		/// at that moment.
		/// </summary>
		public byte[] Answer;
		/// <summary>
		/// Filled on the accept thread and read by the test thread, hence the lock below.
		/// </summary>
		public readonly List<string> Requests = new List<string>();

		public Origin(int port, byte[] answer)
		{
			Answer = answer;
			_Listener = new TcpListener(IPAddress.Loopback, port);
			_Listener.Start();
			// Connections are accepted on a background thread, one at a time.
			new Thread(Run) { IsBackground = true }.Start();
		}

		public int Port {
			// With port 0, this reads the port the system chose.
			get { return ((IPEndPoint)_Listener.LocalEndpoint).Port; }
		}

		private void Run()
		{
			// Dispose stops the listener, which makes AcceptSocket throw, and the catches below
			// end the loop quietly.
			try {
				for (;;) {
					using (Socket s = _Listener.AcceptSocket()) {
						string request = "";
						byte[] buffer = new byte[4096];
						// ヘッダと、Content-Length の分の本体を受け取る
						int end;
						// Reads until the blank line after the headers is seen and the body has as
						// many characters as Content-Length. For example, headers ending at index
						// 40 with Content-Length: 20000 need 40 + 4 + 20000 = 20044 characters. A
						// closed peer ends the loop early.
						while ((end = request.IndexOf("\r\n\r\n")) < 0 || request.Length < end + 4 + BodyLength(request)) {
							int n = s.Receive(buffer);
							if (n <= 0) {
								break;
							}
							request += Encoding.ASCII.GetString(buffer, 0, n);
						}
						lock (Requests) {
							Requests.Add(request);
						}
						s.Send(Answer);
						// Shutting down both directions after the answer lets the proxy see where
						// the reply ends.
						s.Shutdown(SocketShutdown.Both);
					}
				}
			} catch (SocketException) {
			} catch (ObjectDisposedException) {
			}
		}

		private static int BodyLength(string request)
		{
			// The match is case-sensitive and needs exactly one space after the colon; no match
			// counts as no body.
			Match m = Regex.Match(request, @"\r\nContent-Length: (\d+)");
			return m.Success ? int.Parse(m.Groups[1].Value) : 0;
		}

		public void Dispose()
		{
			_Listener.Stop();
		}
	}
}
