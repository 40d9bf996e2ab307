/*
 * Serves one proxied HTTP exchange on an accepted client socket. RecvRequest reads the request
 * head, SendRequest connects to the host named in it and forwards the request with its body, and
 * TransferResponse relays the reply. For video URLs matching the pattern, the reply body is also
 * copied into a file through CachedStream. A later request for the same video is answered from
 * that file without reading the server's reply. Run calls the three steps in order and closes both
 * sockets however they end.
 */
namespace SmileProxy
{
	using System;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Text.RegularExpressions;

	public class Worker
	{
		#region コンストラクタ
		public Worker(Socket ClientSocket)
		{
			_ClientSocket = ClientSocket;
		}
		#endregion

		//--------------------
		// フィールド
		//--------------------

		/// <summary> クライアントソケット </summary>
		private Socket _ClientSocket = null;

		/// <summary> サーバーソケット </summary>
		private Socket _ServerSocket = null;

		/// <summary> データ転送時のバッファサイズ </summary>
		private int _BufferSize = 1024 * 8;

		/// <summary> 中継対象のHTTPヘッダー </summary>
		private HttpHeader _HttpHeader = null;

		/// <summary> ヘッダに続いて受け取ったリクエストの本体 </summary>
		private MemoryStream _Body = new MemoryStream();



		//--------------------
		// Public Methods
		//--------------------

		/// <summary> スレッド処理 </summary>
		public void Run()
		{
			if (_ClientSocket == null) {
				return;
			}
			// The order matters: SendRequest needs _HttpHeader from RecvRequest, and
			// TransferResponse needs the server socket opened by SendRequest. Any exception skips
			// the remaining steps.
			try {
				RecvRequest();
				SendRequest();
				TransferResponse();
			} catch (Exception) {
				// 通信の失敗 (切断・名前解決・接続の失敗) はこの接続だけを終える
			} finally {
				// Shutdown is attempted only on connected sockets. Each socket is closed here
				// because the streams used in the steps did not own it.
				if (_ServerSocket != null) {
					if (_ServerSocket.Connected) {
						_ServerSocket.Shutdown(SocketShutdown.Both);
					}
					_ServerSocket.Close();
					_ServerSocket = null;
				}
				if (_ClientSocket != null) {
					if (_ClientSocket.Connected) {
						_ClientSocket.Shutdown(SocketShutdown.Both);
					}
					_ClientSocket.Close();
					_ClientSocket = null;
				}
			}
		}



		#region リクエストヘッダを取得する
		public void RecvRequest()
		{
			NetworkStream ns = null;
			BufferedStream bs = null;
			BinaryReader br = null;
			string request = "";
			byte[] buffer = new byte[_BufferSize];
			int readsize = 0;
			int end = 0;
			try {
				// A NetworkStream built from a socket and an access mode does not own that socket,
				// so closing these readers in finally leaves the client socket open for the later
				// steps.
				ns = new NetworkStream(_ClientSocket, FileAccess.Read);
				bs = new BufferedStream(ns, _BufferSize);
				br = new BinaryReader(bs);
				for(;;) { 
					readsize = br.Read(buffer, 0, buffer.Length);
					if (readsize <= 0) {
						break;
					}
					// ASCII yields one character per byte, so string positions line up with byte
					// offsets in buffer for this read.
					request += Encoding.ASCII.GetString(buffer, 0, readsize);
					if ((end = request.IndexOf("\r\n\r\n")) >= 0) {
						// ヘッダの後に続いて届いた本体は分けておく
						end += 4;
						// Bytes after the blank line in this read are kept as the start of the
						// body. With 100 characters from earlier reads, readsize 50 and "\r\n\r\n"
						// at 120, end is 124, so the body starts at buffer offset 24 and is 26
						// bytes long. If the client closes before a blank line, all text read so
						// far is parsed as the header.
						_Body = new MemoryStream(buffer, end - (request.Length - readsize), request.Length - end);
						request = request.Substring(0, end);
						break;
					}
				}
			} finally {
				if (br != null) {
					br.Close();
					br = null;
				}
				if (bs != null) {
					bs.Close();
					bs = null;
				}
				if (ns != null) {
					ns.Close();
					ns = null;
				}
			}

			_HttpHeader = new HttpHeader();
			_HttpHeader.SetHeader(request);
		}
		#endregion

		#region リクエストヘッダを送信する
		public void SendRequest()
		{
			// Without a parsed host no server socket is made, and TransferResponse then returns at
			// once.
			if (_HttpHeader.Host == "") {
				return;
			}
			_ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// The first address returned for the host is used, with the port from the request URI
			// (80 by default).
			IPAddress ipAddress = Dns.Resolve(_HttpHeader.Host).AddressList[0];
			IPEndPoint remoteEndPoint = new IPEndPoint(ipAddress, _HttpHeader.Port);
			_ServerSocket.Connect(remoteEndPoint);

			NetworkStream ns = null;
			BufferedStream bs = null;
			StreamWriter sw = null;
			try {
				ns = new NetworkStream(_ServerSocket, FileAccess.Write);
				bs = new BufferedStream(ns, _BufferSize);
				sw = new StreamWriter(bs, Encoding.ASCII);
				sw.Write(_HttpHeader.GetHeader());
				// Flush pushes the buffered header text into bs before the body bytes are written
				// to bs directly, which keeps header and body in order.
				sw.Flush();
				// リクエストの本体を Content-Length の分だけ転送する
				if (_HttpHeader.Items["Content-Length"] != null) {
					_Body.WriteTo(bs);
					// The rest of the body is Content-Length minus what arrived with the header,
					// e.g. 100 − 26 = 74 bytes, read from the client in chunks of at most 8192.
					// The loop also ends if the client closes early.
					long rest = long.Parse(_HttpHeader.Items["Content-Length"].Value) - _Body.Length;
					NetworkStream ns_client = new NetworkStream(_ClientSocket, FileAccess.Read);
					byte[] buffer = new byte[_BufferSize];
					int readsize = 0;
					while (rest > 0 && (readsize = ns_client.Read(buffer, 0, (int)Math.Min(buffer.Length, rest))) > 0) {
						bs.Write(buffer, 0, readsize);
						rest -= readsize;
					}
				}
			} finally {
				if (sw != null) {
					sw.Close();
					sw = null;
				}
				if (bs != null) {
					bs.Close();
					bs = null;
				}
				if (ns != null) {
					ns.Close();
					ns = null;
				}
			}
		}
		#endregion

		#region データを転送する
		public void TransferResponse()
		{
			if (_ClientSocket == null) {
				return;
			}
			if (_ServerSocket == null) {
				return;
			}

			int readsize = 0;
			byte[] buffer = new byte[_BufferSize];

			NetworkStream ns_in = null;
			BufferedStream bs_in = null;
			BinaryReader br = null;

			NetworkStream ns_out = null;
			BufferedStream bs_out = null;
			BinaryWriter bw = null;
			CachedStream bc = null;
			try {
				ns_in = new NetworkStream(_ServerSocket, FileAccess.Read);
				bs_in = new BufferedStream(ns_in, _BufferSize);
				br = new BinaryReader(bs_in);

				ns_out = new NetworkStream(_ClientSocket, FileAccess.Write);
				// This is the same video-URL pattern as in HttpCache. The cache file name is "sm"
				// plus the captured id plus ".flv", under CachedStream's "cache" directory.
				Regex re = new Regex(@"http://[^/]+(?:smilevideo|nicovideo)\.jp/smile\?v=([^.]+)\.\d+(low)?");
				Match m = re.Match(_HttpHeader.Uri);
				if (m.Success) {
					bc = new CachedStream("sm" + m.Groups[1].Value + ".flv", ns_out);
					bs_out = new BufferedStream(bc, _BufferSize);
				} else {
					bs_out = new BufferedStream(ns_out, _BufferSize);
				}
				bw = new BinaryWriter(bs_out);

				// CacheExists is true only when this instance took the lock and the file was
				// already there. A file still locked by another connection is therefore not
				// served, and this connection is relayed without caching.
				if (bc != null && bc.CacheExists) {
					// キャッシュが有る場合は、空のヘッダだけを返しておく
					byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 200\r\n\r\n");
					// A minimal status line with no headers goes straight to the client, then the
					// file is copied until Read returns 0; the server's reply is never read. The
					// return still runs the finally block.
					ns_out.Write(head, 0, head.Length);
					// キャッシュからデータを転送する
					for(;;) { 
						readsize = bc.Read(buffer, 0, buffer.Length);
						if (readsize <= 0) {
							break;
						}
						ns_out.Write(buffer, 0, readsize);
					}
					return;
				} else {
					// ヘッダ送信
					Console.WriteLine(_HttpHeader.Uri);
					// The reply head is copied byte by byte straight to the client, bypassing the
					// cache, so the cached file holds only the body. temp is a four-byte ring:
					// after byte i, slot i&3 holds the newest byte and slots (i+1)&3, (i+2)&3 and
					// (i+3)&3 hold the three before it, so the check finds "\r\n\r\n" ending at
					// byte i. A server that closes earlier makes ReadByte throw.
					int i = 0;
					byte[] temp = new byte[4];
					for(;;) { 
						temp[i & 3] = br.ReadByte();
						ns_out.WriteByte(temp[i & 3]);
						if (temp[(i+1) & 3] == '\r' && temp[(i+2) & 3] == '\n' && temp[(i+3) & 3] == '\r' && temp[i & 3] == '\n') {
							break;
						}
						i++;
					}
				}

				// データ転送
				for(;;) { 
					// Body bytes pass through bw and bs_out, and for video URLs through
					// CachedStream, which writes each chunk to the client and to the cache file.
					readsize = br.Read(buffer, 0, buffer.Length);
					if (readsize <= 0) {
						break;
					}
					bw.Write(buffer, 0, readsize);
				}

			} finally {
				if (bw != null) {
					// Closing the writer first flushes buffered body bytes through bs_out into bc
					// before bc closes the cache file and removes its lock. The later bc.Close
					// finds no file open and does nothing more with the lock.
					bw.Close();
					bw = null;
				}
				if (bs_out != null) {
					bs_out.Close();
					bs_out = null;
				}
				if (bc != null) {
					bc.Close();
					bc = null;
				}
				if (ns_out != null) {
					ns_out.Close();
					ns_out = null;
				}
				if (br != null) {
					br.Close();
					br = null;
				}
				if (bs_in != null) {
					bs_in.Close();
					bs_in = null;
				}
				if (ns_in != null) {
					ns_in.Close();
					ns_in = null;
				}
			}
		}
		#endregion
	}
}
