/*
 * Copy, cut, paste and select-all handlers that act on the focused child of one control, and do
 * nothing unless that child is a TextBox.
 */
using System;
using System.Windows.Forms;

namespace CalvaVan.WindowsMobile
{
	public class ClipboardUtility
	{
		private Control form;

		public ClipboardUtility(Control form)
		{
			this.form = form;
		}

		private Control FindFocusedControl()
		{
			Control focusedControl = null;
			// Only direct children are checked, so a focused text box nested inside another
			// container is not found.
			foreach (Control crtCtrl in this.form.Controls)
			{
				if (crtCtrl.Focused)
				{
					focusedControl = crtCtrl;
					break;
				}
			}

			return focusedControl;
		}

		public void CopyHandler(object sender, EventArgs e)
		{
			TextBox tb = FindFocusedControl() as TextBox;
			if (tb != null)
			{
				// A null selection is stored as an empty string.
				Clipboard.SetDataObject(tb.SelectedText ?? string.Empty);
			}
		}

		public void CutHandler(object sender, EventArgs e)
		{
			TextBox tb = FindFocusedControl() as TextBox;
			if (tb != null)
			{
				Clipboard.SetDataObject(tb.SelectedText ?? string.Empty);
				tb.SelectedText = string.Empty;
			}
		}

		public void PasteHandler(object sender, EventArgs e)
		{
			TextBox tb = FindFocusedControl() as TextBox;
			if (tb == null)
				return;

			IDataObject dataObj = Clipboard.GetDataObject();

			// Unicode text is preferred, and plain text is used only when no Unicode text is
			// present; the pasted string replaces the current selection.
			if (dataObj.GetDataPresent(DataFormats.UnicodeText))
			{
				tb.SelectedText = (string)dataObj.GetData(DataFormats.UnicodeText) ?? string.Empty;
				return; 
			}

			if (dataObj.GetDataPresent(DataFormats.Text))
			{
				tb.SelectedText = (string)dataObj.GetData(DataFormats.Text) ?? string.Empty;
			}
		}

		public void SelectAllHandler(object sender, EventArgs e)
		{
			TextBox tb = FindFocusedControl() as TextBox;
			if (tb != null)
			{
				tb.SelectAll();
			}
		}
	}
}
