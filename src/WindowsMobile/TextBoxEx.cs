using System.Windows.Forms;

namespace CalvaVan.WindowsMobile
{
	/// <summary>
	/// A TextBox that raises AfterKeyDown and AfterKeyUp once the control itself has handled the
	/// key, so handlers see the caret where the key has left it.
	/// </summary>
	public class TextBoxEx : TextBox
	{
		private const int WM_KEYDOWN = 0x100;
		private const int WM_KEYUP = 0x101;

		public event KeyEventHandler AfterKeyDown;
		public event KeyEventHandler AfterKeyUp;

		protected override void WndProc(ref Message m)
		{
			base.WndProc(ref m);
			KeyEventHandler handler = m.Msg == WM_KEYDOWN ? AfterKeyDown : m.Msg == WM_KEYUP ? AfterKeyUp : null;
			if (handler != null) {
				handler(this, new KeyEventArgs((Keys)(int)(long)m.WParam | Control.ModifierKeys));
			}
		}
	}
}
