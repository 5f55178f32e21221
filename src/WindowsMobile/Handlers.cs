/*
 * Static handlers to attach to controls: arrow keys move focus to the next or previous control
 * within the parent, wrapping around at the ends, and ValidateInteger cancels validation of text
 * that does not parse as an int.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;

namespace CalvaVan.WindowsMobile
{
	public class Handlers
	{
		public static void TextBoxTabHandler(object sender, KeyEventArgs e)
		{
			TextBox self = (TextBox)sender;
			// Down leaves only a single-line box, and Right leaves only when the caret is at the
			// end of the text; Up and Left do the same toward the previous control.
			if ((e.KeyCode == Keys.Down && !self.Multiline) || (e.KeyCode == Keys.Right && self.SelectionStart == self.Text.Length)) {
				self.Parent.SelectNextControl(self, true, true, true, true);
				e.Handled = true;
			}
			else if ((e.KeyCode == Keys.Up && !self.Multiline) || (e.KeyCode == Keys.Left && self.SelectionStart == 0)) {
				self.Parent.SelectNextControl(self, false, true, true, true);
				e.Handled = true;
			}
		}

		public static void LeftRightTabHandler(object sender, KeyEventArgs e)
		{
			Control self = (Control)sender;
			if (e.KeyCode == Keys.Right) {
				self.Parent.SelectNextControl(self, true, true, true, true);
				e.Handled = true;
			}
			else if (e.KeyCode == Keys.Left) {
				self.Parent.SelectNextControl(self, false, true, true, true);
				e.Handled = true;
			}
		}

		public static void ValidateInteger(object sender, CancelEventArgs e)
		{
			Control self = (Control)sender;
			try {
				// Null, non-numeric or out-of-range text such as "2147483648" cancels validation.
				int.Parse(self.Text);
			}
			catch (ArgumentNullException) {
				e.Cancel = true;
			}
			catch (FormatException) {
				e.Cancel = true;
			}
			catch (OverflowException) {
				e.Cancel = true;
			}
		}
	}
}
