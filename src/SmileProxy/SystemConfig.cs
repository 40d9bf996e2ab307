namespace SmileProxy
{
	/// <summary> システムの設定値 </summary>
	[System.Serializable]
	public class SystemConfig
	{
		/// <summary> ポート </summary>
		public int Port {
			// Defaults of 9999 and auto-start apply when no settings file exists. SoapFormatter
			// stores the private fields by name, so renaming them breaks loading existing files.
			get { return _Port; }
			set { _Port = value; }
		}

		/// <summary> 自動スタートの有無 </summary>
		public bool AutoStart {
			get { return _AutoStart; }
			set { _AutoStart = value; }
		}

		/// <summary> ポート </summary>
		private int _Port = 9999;

		/// <summary> 自動スタートの有無 </summary>
		private bool _AutoStart = true;
	}
}
