/*
 * Keeps header items in arrival order, duplicates allowed, and adds lookup by name on top of
 * CollectionBase's list. Name lookups compare exactly and case-sensitively, and they act on the
 * first match only.
 */
namespace SmileProxy
{
	using System;
	using System.Collections;

	/// <summary> HttpHeaderItem の強く型指定された構成体を表す。 </summary>
	public class HttpHeaderItemCollection : CollectionBase
	{
		/// <summary> コンストラクタ </summary>
		public HttpHeaderItemCollection()
		{
		}

		/// <summary> インデックスにより項目を取得または設定する </summary>
		public HttpHeaderItem this[int index] {
			get { return (HttpHeaderItem)List[index]; }
			set { List[index] = value; }
		}


		/// <summary> 名前により項目を取得または設定する </summary>
		public HttpHeaderItem this[string name] {
			get {
				int index = IndexOf(name);
				if (index < 0) {
					return null;
				} else {
					return (HttpHeaderItem)List[index];
				}
			}
			// Setting by name replaces the first match, appends when there is none, and removes
			// the first match when the value is null. A null for a missing name does nothing, so
			// it never reaches OnValidate.
			set {
				int index = IndexOf(name);
				if (index < 0) {
					if (value == null) {
						return;
					} else {
						Add(value);
					}
				} else if (value == null) {
					List.RemoveAt(index);
				} else {
					this[index] = value;
				}
			}
		}

		/// <summary> 特定のオブジェクトを HttpHeaderItemsCollection の末尾に追加する。 </summary>
		public int Add(HttpHeaderItem value)
		{
			return(List.Add(value));
		}

		/// <summary> HttpHeaderItemsCollection に特定の値が含まれているかどうかを確認する。 </summary>
		public bool Contains(HttpHeaderItem value)
		{
			return (List.Contains(value));
		}

		/// <summary> HttpHeaderItemsCollection 内に指定したオブジェクトを検索し、その位置をインデックス番号で返す。 </summary>
		public int IndexOf(HttpHeaderItem value)
		{
			return (List.IndexOf(value));
		}

		/// <summary> HttpHeaderItemsCollection 内に指定した名前のオブジェクトを検索し、その位置をインデックス番号で返す。 </summary>
		public int IndexOf(string name)
		{
			int i, c;
			c = Count;
			// A linear scan that returns the first index whose Name equals name, or -1 when none
			// does.
			for (i = 0; i < c; i++) {
				if (this[i].Name == name) {
					return i;
				}
			}
			return -1;
		}

		/// <summary> 指定したインデックスに値を挿入する。 </summary>
		public void Insert(int index, HttpHeaderItem value)
		{
			List.Insert(index, value);
		}

		/// <summary> 特定のオブジェクトを HttpHeaderItemCollection から削除する。 </summary>
		public void Remove(HttpHeaderItem value)
		{
			List.Remove(value);
		}

		/// <summary> 指定した値を検証する </summary>
		protected override void OnValidate(Object value)
		{
			// CollectionBase calls this before each insert or set, so null or non-HttpHeaderItem
			// values throw. The list therefore holds only items, which lets IndexOf(string) cast
			// without checks.
			if (value == null) {
				throw new ArgumentNullException("value");
			}
			if (!(typeof(HttpHeaderItem).IsInstanceOfType(value))) {
				throw new ArgumentException("value は HttpHeaderItem ではありません。", "value");
			}
		}
	}
}
