/*
 * Checks relaying end to end against an Origin on a system-chosen port, including what the proxy
 * forwarded. It also checks how HttpHeader parses and rebuilds headers on its own.
 */
using System.Linq;
using System.Text;
using Xunit;
using static SmileProxy.Tests.Helpers;

namespace SmileProxy.Tests
{
	/// <summary> 中継: Listener → Worker → オリジン </summary>
	public class ProxyTests
	{
		[Fact]
		public void RelaysRequestWithConnectionCloseAndAnswerUnchanged()
		{
			// 256 body bytes cover every value from 0 to 255, so any change to the answer shows.
			byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 256\r\n\r\n")
				.Concat(Enumerable.Range(0, 256).Select(i => (byte)i)).ToArray();
			using (Origin origin = new Origin(0, answer)) {
				Through(port => Assert.Equal(answer, Ask(port, "GET http://127.0.0.1:" + origin.Port + "/dir/a.txt?x=1 HTTP/1.1\r\n"
					+ "Host: 127.0.0.1\r\nProxy-Connection: Keep-Alive\r\nRange: bytes=0-\r\n\r\n")));
				// Exactly one request reached the origin, with a path-only request line, the proxy
				// and range headers removed, and Connection: close added.
				string request = Assert.Single(origin.Requests);
				Assert.StartsWith("GET /dir/a.txt?x=1 HTTP/1.1\r\n", request);
				Assert.DoesNotContain("Proxy-Connection", request);
				Assert.DoesNotContain("Range", request);
				Assert.Contains("\r\nConnection: close\r\n", request);
			}
		}

		[Fact]
		public void PostBodyIsForwarded()
		{
			// 本体はヘッダと同じ送信で届き、一度の読み取りに収まらない
			string body = new string('b', 20000);
			byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\nok");
			using (Origin origin = new Origin(0, answer)) {
				// The 20000-byte body exceeds Origin's 4096-byte buffer, so Origin reads several
				// times until Content-Length is met.
				Through(port => Assert.Equal(answer, Ask(port, "POST http://127.0.0.1:" + origin.Port + "/p HTTP/1.1\r\n"
					+ "Content-Length: 20000\r\n\r\n" + body)));
				Assert.EndsWith("\r\n\r\n" + body, Assert.Single(origin.Requests));
			}
		}

		[Fact]
		public void RequestThatIsNotAnAbsoluteUriIsClosedWithNothingSent()
		{
			HttpHeader header = new HttpHeader();
			header.SetHeader("GET /a.txt HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
			// Without an absolute URI, Host and the rebuilt header both stay empty.
			Assert.Equal("", header.Host);
			Assert.Equal("", header.GetHeader());

			// The proxy closes without writing, so Ask returns an empty array.
			Through(port => Assert.Empty(Ask(port, "GET /a.txt HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n")));
		}

		[Fact]
		public void HeaderRules()
		{
			// ポート付きの URI
			HttpHeader header = new HttpHeader();
			header.SetHeader("POST http://example.com:8080/p?q=1 HTTP/1.0\r\nX-A: 1\r\n\r\n");
			Assert.Equal("POST", header.Method);
			Assert.Equal("example.com", header.Host);
			// The port is taken from the URI. Uri keeps the full absolute form, while the rebuilt
			// request line keeps only the path and query.
			Assert.Equal(8080, header.Port);
			Assert.Equal("http://example.com:8080/p?q=1", header.Uri);
			Assert.StartsWith("POST /p?q=1 HTTP/1.0\r\nX-A: 1\r\n", header.GetHeader());

			// 名前に null を設定すると項目が消える
			header.Items["X-A"] = null;
			Assert.Null(header.Items["X-A"]);
			Assert.DoesNotContain("X-A", header.GetHeader());
		}
	}
}
