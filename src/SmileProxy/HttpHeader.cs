/*
 * Parses a proxy request's text into method, absolute-URI parts, version and header items, and
 * rebuilds from them a request for the origin server. SetHeader fills the fields through the
 * property setters, which ignore values outside their allowed sets and keep the previous value.
 * GetHeader then writes a request line that carries only the path, followed by the kept headers.
 * Parsing also removes three headers and appends "Connection: close".
 */
namespace SmileProxy
{
	using System;
	using System.Text;
	using System.Text.RegularExpressions;

	/// <summary> HTTPリクエストヘッダー/レスポンスヘッダー </summary>
	public class HttpHeader
	{
		/// <summary> ヘッダ項目 </summary>
		private HttpHeaderItemCollection _items = null;

		/// <summary> HTTPメソッド </summary>
		private string _method = "GET";

		/// <summary> HTTP文のバージョン </summary>
		private string _version = "1.0";

		/// <summary> URI:ホスト </summary>
		private string _host = "";

		/// <summary> URI:ポート </summary>
		private int _port = 80;

		/// <summary> URI:パス </summary>
		private string _path = "";

		/// <summary> URI:その他 </summary>
		private string _rest = "";

		/// <summary> コンストラクタ </summary>
		public HttpHeader()
		{
			_items = new HttpHeaderItemCollection();
		}

		/// <summary> ヘッダ項目 </summary>
		public HttpHeaderItemCollection Items {
			get { return _items; }
		}

		/// <summary> HTTPメソッド </summary>
		public string Method {
			get { return _method; }
			set {
				value = value.ToUpper();
				// An unknown method such as "PUT" is ignored, and the previous value ("GET" by
				// default) stays.
				if (value != "GET" && value != "POST" && value != "HEAD") {
					return;
				}
				_method = value;
			}
		}

		/// <summary> URIプロパティ </summary>
		public string Uri {
			get {
				if (Host == "") {
					return "";
				} else {
					StringBuilder sb = new StringBuilder();
					sb.Append("http://");
					sb.Append(Host);
					if (Port != 80) {
						sb.Append(":");
						sb.Append(Port);
					}
					sb.Append(Path);
					sb.Append(Rest);
					return sb.ToString();
				}
			}
			set {
				Regex re = new Regex(@"http://([^/:]+)(:(\d+))?(/\S*)");
				Match m = re.Match(value);
				if (!m.Success) {
					return;
				}
				Host = m.Groups[1].Value;
				if (m.Groups[3].Success) {
					// A value above 65535 is rejected by the Port setter, and the old port stays.
					Port = int.Parse(m.Groups[3].Value);
				} else {
					Port = 80;
				}
				Path = m.Groups[4].Value;
				Rest = m.Groups[5].Value;
			}
		}

		/// <summary> URIプロパティのホスト部分 </summary>
		public string Host {
			get { return _host; }
			set {
				if (value == null) {
					value = "";
				}
				_host = value;
			}
		}

		/// <summary> URIプロパティのポート部分 </summary>
		public int Port {
			get { return _port; }
			set {
				if (value <= 0 || 65535 < value) {
					return;
				}
				_port = value;
			}
		}

		/// <summary> URIプロパティのパス部分 </summary>
		public string Path {
			get { return _path; }
			set {
				if (value == null) {
					value = "";
				}
				_path = value;
			}
		}

		/// <summary> URIプロパティのその他部分 </summary>
		public string Rest {
			get { return _rest; }
			set {
				if (value == null) {
					value = "";
				}
				_rest = value;
			}
		}

		/// <summary> HTTP規格バージョン </summary>
		public string Version {
			get { return _version; }
			set {
				value = value.ToUpper();
				if (value != "0.9" && value != "1.0" && value != "1.1") {
					return;
				}
				_version = value;
			}
		}

		/// <summary> リクエストヘッダーを取得する </summary>
		/// <returns> リクエストヘッダー </returns>
		public string GetHeader()
		{
			StringBuilder sb = new StringBuilder();
			// An empty Uri means no host was parsed, so no request text is produced.
			if (Uri == "") {
				return "";
			}
			sb.Append(Method);
			sb.Append(" ");
			// The request line carries only the path, not the absolute URI, because it is sent
			// straight to the origin server.
			sb.Append(Path);
			sb.Append(Rest);
			sb.Append(" HTTP/");
			sb.Append(Version);
			sb.Append("\r\n");
			foreach (HttpHeaderItem item in Items) {
				// Items with an empty name or value are left out of the output.
				if (item == null || item.Name == "" || item.Value == "") {
					continue;
				}
				sb.Append(item.Name);
				sb.Append(": ");
				sb.Append(item.Value);
				sb.Append("\r\n");
			}
			sb.Append("\r\n");
			return sb.ToString();
		}

		/// <summary> リクエストヘッダーを設定する </summary>
		/// <param name="request"> 設定するリクエストヘッダー </param>
		public void SetHeader(string request)
		{
			int i, j, leni;
			string[] item_head, item;
			HttpHeaderItem tmp = null;
			// Line endings are normalized to "\n" first, so CRLF and bare CR requests split the
			// same way; Trim drops the trailing blank line.
			request = request.Replace("\r\n", "\n");
			request = request.Replace("\r", "\n");
			request = request.Trim();
			leni = (item_head = request.Split('\n')).Length;
			if (leni <= 0) {
				return;
			}
			item = item_head[0].Split(' ');
			// A request line without three space-separated parts leaves method, URI and version as
			// they were and adds no headers.
			if (item.Length < 3) {
				return;
			}
			Method = item[0];
			Uri = item[1];
			// "HTTP/1.1" splits into "HTTP" and "1.1", and the second part becomes the version.
			item = item[2].Split('/');
			if (item.Length < 2) {
				return;
			}
			Version = item[1];
			for (i = 1; i < leni; i++) {
				// Lines without a colon are skipped. The value keeps any later colons, so "Host:
				// h:8080" gives the value "h:8080".
				if ((j = item_head[i].IndexOf(":")) < 0) {
					continue;
				}
				tmp = new HttpHeaderItem();
				tmp.Name = item_head[i].Substring(0, j).Trim();
				tmp.Value = item_head[i].Substring(j + 1).Trim();
				_items.Add(tmp);
			}
			// やっつけ
			_items["KeepAlive"] = null;
			_items["Range"] = null;
			_items["Proxy-Connection"] = null;
			// 最後に Keepalive の無効化を行うためにヘッダを追加する
			_items.Add(new HttpHeaderItem("Connection", "close"));
		}
	}
}
