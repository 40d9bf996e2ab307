namespace SmileProxy
{
	/// <summary> HTTPヘッダー項目 </summary>
	public class HttpHeaderItem
	{
		/// <summary> ヘッダー名 </summary>
		public string Name = "";

		/// <summary> ヘッダー値 </summary>
		public string Value = "";

		/// <summary> コンストラクタ </summary>
		public HttpHeaderItem()
		{
		}

		/// <summary> コンストラクタ </summary>
		public HttpHeaderItem(string name, string value)
		{
			// Values are stored as given; GetHeader skips items whose name or value is empty.
			Name = name;
			Value = value;
		}
	}
}
