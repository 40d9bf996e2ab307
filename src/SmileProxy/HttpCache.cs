/*
 * Maps a video URL of the form matched in the Uri setter to a file path under "smilevideo", built
 * from "sm" plus the captured id, and reports whether that file exists and how large it is. The
 * Uri setter is the only place _Id is set, so Path, Exists and Length all depend on a URL having
 * been assigned. GetStream returns the stream given to the constructor.
 */
namespace SmileProxy
{
	using System;
	using System.IO;
	using System.Text.RegularExpressions;

	public class HttpCache
	{
		//--------------------
		// Fields
		//--------------------
		private string _CacheDir = "smilevideo";
		private string _Uri = "";
		private string _Id = "";
		private Stream _InStream = null;

		//--------------------
		// Constructor
		//--------------------
		public HttpCache()
		{
		}

		//--------------------
		// Constructor
		//--------------------
		public HttpCache(string uri)
		{
			Uri = uri;
		}

		//--------------------
		// Constructor
		//--------------------
		public HttpCache(string uri, Stream inStream)
		{
			Uri = uri;
			_InStream = inStream;
		}

		//--------------------
		// Public Prperties
		//--------------------

		/// <summary> キャッシュしたいURLを指定する </summary>
		public string Uri {
			get { return _Uri; }
			set {
				Regex re = new Regex(@"http://[^/]+(?:smilevideo|nicovideo)\.jp/smile\?v=([^.]+)\.\d+(low)?");
				Match m = re.Match(value);
				if (!m.Success) {
					_Uri = "";
					_Id = "";
				} else {
					_Uri = value;
					_Id = m.Groups[1].Value;
				}
			}
		}

		/// <summary> キャッシュファイルのパスを取得する </summary>
		public string Path {
			get {
				// With no id, Exists checks an empty path, which File.Exists reports as false.
				if (_Id == "") {
					return "";
				} else {
					return _CacheDir + "/sm" + _Id;
				}
			}
		}

		//--------------------
		// Public Methods
		//--------------------

		/// <summary> キャッシュがすでに存在していればTrueを取得する </summary>
		/// <return> 存在すれば </return>
		public bool Exists()
		{
			return File.Exists(Path);
		}

		/// <summary> キャッシュファイルのサイズを取得する </summary>
		public long Length {
			get {
				FileInfo fi = new FileInfo(Path);
				return fi.Length;
			}
		}

		/// <summary> キャッシュファイルのストリームを取得する </summary>
		public Stream GetStream()
		{
			return _InStream;
		}
	}
}
