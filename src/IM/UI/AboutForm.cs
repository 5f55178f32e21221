/*
 * Fills an ObjectDisplayForm with two rows made without a value type, the name and the formatted
 * version, and one OK menu item.
 */
using System.Windows.Forms;
using CalvaVan.WindowsMobile;

namespace CalvaVan.IM.UI
{
	/// <summary>
	/// Shows the program's name and version.
	/// </summary>
	public class AboutForm : ObjectDisplayForm
	{
		public AboutForm()
		{
			Text = Strings.Get("AboutText");
			CreateControl(Program.Name, null, false);
			CreateControl(string.Format(Strings.Get("VersionFormat"), Program.OwnVersion), null, false);

			MenuItem okItem = new MenuItem();
			okItem.Text = Strings.Get("OK");
			// Closes a modally shown form.
			okItem.Click += delegate { DialogResult = DialogResult.OK; };
			Menu = new MainMenu();
			Menu.MenuItems.Add(okItem);
		}
	}
}
