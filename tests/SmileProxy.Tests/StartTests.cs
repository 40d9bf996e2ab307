/*
 * Starts the built program under mono in a temporary directory whose config names a free port. It
 * then checks that a failed connection to an origin leaves the program able to relay the next
 * request.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;
using static SmileProxy.Tests.Helpers;

namespace SmileProxy.Tests
{
	/// <summary> 起動: ビルドした SmileProxy.exe を mono で動かす </summary>
	public class StartTests
	{
		[Fact]
		public void ProgramRelaysAndSurvivesAnUnreachableServer()
		{
			// xunit が影コピーした場所ではなく、依存 DLL のあるビルド先から起動する
			string exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "SmileProxy.exe");
			int port = FreePort();
			string dir = EnterTempDir();
			WriteConfig(dir, port);
			Process program = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, WorkingDirectory = dir });
			try {
				// Polls up to 300 times at 100 ms intervals, about 30 seconds in all, until the
				// program accepts connections.
				for (int i = 0; i < 300 && !Listening(port); i++) {
					Thread.Sleep(100);
				}
				// 接続できないサーバーへのリクエスト: 何も返さずにクライアントとの接続を閉じる
				Assert.Empty(Ask(port, "GET http://127.0.0.1:1/ HTTP/1.1\r\n\r\n"));
				// Gives the failed worker a second before the next request and the liveness check.
				Thread.Sleep(1000);

				byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\nhello");
				using (Origin origin = new Origin(0, answer)) {
					Assert.Equal(answer, Ask(port, "GET http://127.0.0.1:" + origin.Port + "/a.txt HTTP/1.1\r\n\r\n"));
				}
				Assert.False(program.HasExited);
			} finally {
				// The process is killed whether or not the asserts passed.
				if (!program.HasExited) {
					program.Kill();
				}
			}
		}
	}
}
