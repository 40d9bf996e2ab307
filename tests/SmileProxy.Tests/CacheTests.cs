/*
 * Checks video caching through the proxy and through the two cache classes called directly. Each
 * test starts in a fresh temporary current directory, because cache files are placed relative to
 * it. The expected name sm12345.flv comes from v=12345.6789 by keeping the part before the dot. A
 * lock directory next to that name is expected to make the proxy relay without caching.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static SmileProxy.Tests.Helpers;

namespace SmileProxy.Tests
{
	/// <summary> 動画のキャッシュ: cache/sm&lt;id&gt;.flv (CachedStream) と HttpCache </summary>
	public class CacheTests
	{
		// 動画サーバーの名前は .ci/run が /etc/hosts で 127.0.0.1 に向ける。URL の形はポートを取らないので 80 番で待つ
		const string Video = "GET http://smile-test.nicovideo.jp/smile?v=12345.6789 HTTP/1.1\r\nProxy-Connection: Keep-Alive\r\n\r\n";
		static readonly byte[] Head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: video/flv\r\n\r\n");

		/// <summary>
		/// Gives 50000 copies of b, so bodies built from different bytes differ everywhere and show
		/// which fetch a reply came from.
		/// </summary>
		static byte[] Body(byte b)
		{
			return Enumerable.Repeat(b, 50000).ToArray();
		}

		[Fact]
		public void SecondRequestIsAnsweredFromTheCacheFile()
		{
			string dir = EnterTempDir();
			string file = Path.Combine(dir, "cache", "sm12345.flv");
			using (Origin origin = new Origin(80, Head.Concat(Body(1)).ToArray())) {
				Through(port => {
					Assert.Equal(origin.Answer, Ask(port, Video));
					// The first fetch is relayed unchanged, and only its body, without the header,
					// lands in the cache file.
					Assert.Equal(Body(1), File.ReadAllBytes(file));

					// The origin now serves a different body, so getting Body(1) back under a bare
					// HTTP/1.0 200 header proves the answer came from the file, and the file must
					// stay untouched.
					origin.Answer = Head.Concat(Body(2)).ToArray();
					Assert.Equal(Encoding.ASCII.GetBytes("HTTP/1.0 200\r\n\r\n").Concat(Body(1)), Ask(port, Video));
					Assert.Equal(Body(1), File.ReadAllBytes(file));
				});
			}
		}

		[Fact]
		public void LockedVideoPassesThroughWithoutTouchingTheCache()
		{
			string dir = EnterTempDir();
			// An existing lock directory marks the video as held by another owner.
			Directory.CreateDirectory(Path.Combine(dir, "cache", "sm12345.flv.lock"));
			using (Origin origin = new Origin(80, Head.Concat(Body(1)).ToArray())) {
				Through(port => Assert.Equal(origin.Answer, Ask(port, Video)));
			}
			Assert.False(File.Exists(Path.Combine(dir, "cache", "sm12345.flv")));
			// ロックは持ち主のものなので残る
			Assert.True(Directory.Exists(Path.Combine(dir, "cache", "sm12345.flv.lock")));
		}

		[Fact]
		public void CachedStreamReadsWithoutInputAndSetsTheFileLength()
		{
			string dir = EnterTempDir();
			Directory.CreateDirectory(Path.Combine(dir, "cache"));
			File.WriteAllBytes(Path.Combine(dir, "cache", "a.flv"), Body(1));
			byte[] buffer = new byte[10];
			CachedStream cached = new CachedStream("a.flv");
			// With no input stream the bytes come from the existing file: 10 are asked, and 10 of
			// the 50000 are returned.
			Assert.Equal(10, cached.Read(buffer, 0, 10));
			cached.SetLength(3);
			cached.Close();
			Assert.Equal(3, new FileInfo(Path.Combine(dir, "cache", "a.flv")).Length);

			// ロック中は読み取りストリームをそのまま読む
			Directory.CreateDirectory(Path.Combine(dir, "cache", "b.flv.lock"));
			// The source holds only 5 bytes, so a read of 10 returning 5 shows the file was
			// bypassed.
			Assert.Equal(5, new CachedStream("b.flv", new MemoryStream(new byte[5])).Read(buffer, 0, 10));
		}

		[Fact]
		public void HttpCacheMapsSmileUrlsToFiles()
		{
			string dir = EnterTempDir();
			HttpCache cache = new HttpCache("http://www.nicovideo.jp/smile?v=777.123");
			// v=777.123 keeps 777, and Exists looks that path up relative to the current
			// directory.
			Assert.Equal("smilevideo/sm777", cache.Path);
			Assert.False(cache.Exists());
			Directory.CreateDirectory(Path.Combine(dir, "smilevideo"));
			File.WriteAllText(Path.Combine(dir, "smilevideo", "sm777"), "x");
			Assert.True(cache.Exists());

			Assert.Equal("", new HttpCache("http://example.com/smile?v=777.123").Path);
		}
	}
}
