/*
 * Limits a text box to digits. Typed characters other than digits and Backspace are swallowed, and
 * a paste is dropped unless the clipboard text is all digits.
 */
namespace SmileProxy
{
	using System.Text.RegularExpressions;
	using System.Windows.Forms;

	/// <summary> 数値の入力・貼り付けのみが出来る文字テキストフィールド </summary>
	public class NumericTextBox : TextBox
	{
		//--------------------
		// Windows 通知
		//--------------------
		enum WindowsMessage
		{
			Paste = 0x0302,
		}

		//--------------------
		// Windows 通知
		//--------------------
		protected override void WndProc(ref Message m)
		{
			if (m.Msg == (int)WindowsMessage.Paste) {
				IDataObject data = Clipboard.GetDataObject();
				// Clipboard data without text goes on to the base paste handling unchecked.
				if (data.GetDataPresent(DataFormats.Text)) {
					string text;
					text = (string)data.GetData(DataFormats.Text);
					if (!Regex.IsMatch(text, @"^\d+$")) {
						return;
					}
				}
			}
			base.WndProc(ref m);
		}

		//--------------------
		// キー入力通知
		//--------------------
		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			// For example, "a" or "-" is marked handled and never appears in the box.
			if (e.KeyChar < '0' || '9' < e.KeyChar) {
				if (e.KeyChar != (char)Keys.Back) {
					e.Handled = true;
				}
			}
			base.OnKeyPress(e);
		}
	}
}
