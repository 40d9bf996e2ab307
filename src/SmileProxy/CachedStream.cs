/*
 * Wraps an output stream so that data written through it is also saved to a per-id file under the
 * "cache" directory, and so that an existing file can be read back instead. The constructor takes
 * a lock by creating an "<id>.lock" directory. Only the instance that created the lock opens the
 * cache file, and its Close closes that file and removes the lock. When the lock is already held,
 * the instance only passes calls on to the wrapped stream. Property getters prefer the wrapped
 * stream, while position, length and seek changes go to both streams.
 */
namespace SmileProxy
{
	using System.IO;

	public class CachedStream : Stream
	{
		//--------------------
		// Constructor
		//--------------------
		public CachedStream(string id) : this(id, null)
		{
		}

		//--------------------
		// Fields
		//--------------------
		private string _Id;

		// キャッシュの有無
		private bool _CacheExists = false;

		// キャッシュディレクトリ
		private string _CacheDir = "cache";

		// 入力ストリーム
		private Stream _InStream = null;

		// キャッシュストリーム
		private Stream _CacheStream = null;

		//--------------------
		// Constructor
		//--------------------
		public CachedStream(string id, Stream inStream)
		{
			// The id is stored first because CachePathTmp and CachePath are both built from _Id.
			_Id = id;
			_InStream = inStream;

			// ロック用ディレクトリを作成する
			string tmpDir = CachePathTmp;
			// The directory serves as a lock between threads and processes. A second instance for
			// the same id finds it and leaves _CacheStream null, so its Read and Write touch only
			// the wrapped stream and CacheExists stays false.
			if (Directory.Exists(tmpDir)) {
				// すでにロックされている場合は無視
				_CacheStream = null;
				_CacheExists = false;
				return;
			}
			// CreateDirectory also creates the "cache" directory itself when it is missing.
			Directory.CreateDirectory(tmpDir);

			// キャッシュの有無を記録する
			string path = CachePath;
			// Existence is checked before the FileStream is opened because OpenOrCreate would
			// create an empty file and make the check true.
			if (File.Exists(path)) {
				_CacheExists = true;
			} else {
				_CacheExists = false;
			}

			// キャッシュストリーム
			_CacheStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
		}

		//--------------------
		// Public Properties
		//--------------------

		/// <summary> キャッシュ対象のファイル名を取得する </summary>
		/// <returns> キャッシュ対象のファイル名 </returns>
		public string CachePath {
			// With id "sm12.flv" this gives "cache/sm12.flv"; the id is appended as it stands.
			get { return _CacheDir + "/" + _Id; }
		}

		/// <summary>
		/// The lock directory for the same id, e.g. "cache/sm12.flv.lock"; its presence alone marks
		/// the id as busy.
		/// </summary>
		public string CachePathTmp {
			get { return _CacheDir + "/" + _Id + ".lock"; }
		}

		//--------------------
		// Public Property
		//--------------------
		/// <summary>キャッシュの有無を取得する</summary>
		public bool CacheExists {
			get { return _CacheExists; }
		}

		/// <summary>読み取りのサポート対象の Stream であるかを取得する</summary>
		/// <returns>読み取りをサポートしている場合は True、それ以外の場合は False 。</returns>
		public override bool CanRead {
			get {
				// When a stream was passed in, it decides the capability; the cache file is
				// consulted only when there is no wrapped stream.
				if (_InStream != null) {
					return _InStream.CanRead;
				} else if (_CacheStream != null) {
					return _CacheStream.CanRead;
				} else {
					return false;
				}
			}
		}
		/// <summary>シーク計算のサポート対象の Stream であるかを取得する</summary>
		/// <returns>シーク計算をサポートしている場合は True、それ以外の場合は False。</returns>
		public override bool CanSeek {
			get {
				if (_InStream != null) {
					return _InStream.CanSeek;
				} else if (_CacheStream != null) {
					return _CacheStream.CanSeek;
				} else {
					return false;
				}
			}
		}

		/// <summary>書き込みのサポート対象の Stream であるかを取得する</summary>
		/// <returns>書き込みをサポートしている場合は True、それ以外の場合は False。</returns>
		public override bool CanWrite {
			get {
				if (_InStream != null) {
					return _InStream.CanWrite;
				} else if (_CacheStream != null) {
					return _CacheStream.CanWrite;
				} else {
					return false;
				}
			}
		}

		/// <summary>現在のストリームを閉じ、リソースを解放する</summary>
		public override void Close()
		{
			// Only an instance that opened the cache file gets here, so one that found the lock
			// taken never deletes another instance's lock. Nulling the field makes a second Close
			// skip this block, and a failed delete is ignored.
			if (_CacheStream != null) {
				_CacheStream.Close();
				_CacheStream = null;
				// ロックはキャッシュストリームを開いたインスタンスだけが解除する
				try {
					Directory.Delete(CachePathTmp, false);
				} catch { }
			}
			if (_InStream != null) {
				// The wrapped stream is only dropped, not closed; whoever created it closes it.
				_InStream = null;
			}
			_CacheExists = false;

			base.Close();
		}
        
		/// <summary>現在のストリームでフラッシュが行われ、クリアしたバッファのデータがデバイス上のファイルまたは他の媒体に書き出される</summary>
		public override void Flush()
		{
			if (_InStream != null) {
				_InStream.Flush();
			}
			if (_CacheStream != null) {
				_CacheStream.Flush();
			}
		}

		/// <summary>バイトでのストリームの長さを取得する</summary>
		/// <returns>バイトでのストリームの長さを表す値。</returns>
		public override long Length {
			get {
				if (_InStream != null) {
					return _InStream.Length;
				} else if (_CacheStream != null) {
					return _CacheStream.Length;
				} else {
					return 0;
				}
			}
		}

		/// <summary>ストリームによって読み取りまたは書き込みが行われている現在位置を取得する</summary>
		/// <returns>ストリームの現在位置。</returns>
		public override long Position {
			get {
				if (_InStream != null) {
					return _InStream.Position;
				} else if (_CacheStream != null) {
					return _CacheStream.Position;
				} else {
					return 0;
				}
			}
			set {
				if (_InStream != null) {
					_InStream.Position = value;
				}
				if (_CacheStream != null) {
					_CacheStream.Position = value;
				}
			}
		}

		/// <summary>ストリームの長さを設定する</summary>
		/// <param name="value">ストリームの長さ。</param>
		public override void SetLength(long value)
		{
			if (_InStream != null) {
				_InStream.SetLength(value);
			}
			if (_CacheStream != null) {
				_CacheStream.SetLength(value);
			}
		}

		/// <summary>現在のストリームで位置を指定する</summary>
		/// <param name="offset">origin に取得するバイト単位の位置を示すバイト オフセット。</param>
		/// <param name="origin">新しい位置を示す相対的な変位フィールドとして offset を取得するために使用する、SeekOrigin 型の参照ポイント。</param>
		/// <returns>ストリーム内の新しい位置。</returns>
		public override long Seek(long offset, SeekOrigin origin)
		{
			// When both streams exist, the cache file's resulting position is returned; with
			// neither, 0 is returned.
			long pos = 0;
			if (_InStream != null) {
				pos = _InStream.Seek(offset, origin);
			}
			if (_CacheStream != null) {
				pos = _CacheStream.Seek(offset, origin);
			}
			return pos;
		}

		/// <summary> ストリームから読み取りを行う </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			int readSize = 0;
			long pos = 0;
			// With a cache present, bytes come from the file. The wrapped stream is moved to the
			// same position only when both streams can seek, so a network stream is left
			// untouched.
			if (CacheExists && _CacheStream != null) {
				// キャッシュからデータを取得する
				readSize = _CacheStream.Read(buffer, offset, count);
				if (_InStream != null && _InStream.CanSeek && _CacheStream.CanSeek) {
					_InStream.Position = _CacheStream.Position;
				}
			} else if (_InStream != null) {
				// キャッシュが無いので読み取りストリームからデータを取得する
				if (_InStream.CanSeek && _CacheStream != null && _CacheStream.CanSeek) {
					pos = _InStream.Position;
				}
				readSize = _InStream.Read(buffer, offset, count);
				if (_CacheStream != null) {
					if (_InStream.CanSeek && _CacheStream.CanSeek) {
						_CacheStream.Position = pos;
					}
					// Only readSize bytes are written, so a 0-byte end-of-stream read adds nothing
					// to the file.
					_CacheStream.Write(buffer, offset, readSize);
				}
			}
			return readSize;
		}

		/// <summary> ストリームに書き込みを行う </summary>
		public override void Write(byte[] buffer, int offset, int count)
		{
			// Bytes go to the wrapped stream first and then to the cache file. File and stream
			// positions are aligned only when both can seek; otherwise the bytes land at the
			// file's current position, which advances with each write.
			if (_InStream != null) {
				if (_InStream.CanSeek && _CacheStream != null && _CacheStream.CanSeek) {
					_CacheStream.Position = _InStream.Position;
				}
				_InStream.Write(buffer, offset, count);
			}
			if (_CacheStream != null) {
				_CacheStream.Write(buffer, offset, count);
			}
		}
	}
}
