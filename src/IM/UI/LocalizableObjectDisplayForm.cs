/*
 * Adds an OK and Cancel menu to the object display form and supplies localized text for the enum
 * entries in its combo boxes. The two menu items only set the form's DialogResult to OK or Cancel.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using CalvaVan.WindowsMobile;

namespace CalvaVan.IM.UI
{
	public class LocalizableObjectDisplayForm : ObjectDisplayForm
	{
		public LocalizableObjectDisplayForm()
		{
			MainMenu mainMenu = new MainMenu();

			MenuItem okItem = new MenuItem();
			okItem.Text = Strings.Get("OK");
			okItem.Click += new EventHandler(ok_Click);
			mainMenu.MenuItems.Add(okItem);

			MenuItem cancelItem = new MenuItem();
			cancelItem.Text = Strings.Get("Cancel");
			cancelItem.Click += new EventHandler(cancel_Click);
			mainMenu.MenuItems.Add(cancelItem);

			Menu = mainMenu;
		}

		private void ok_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.OK;
		}

		private void cancel_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
		}

		protected override string GetTypeMemberString(Type enumType, MemberInfo enumValue)
		{
			// A null member stands for the empty choice of a Nullable enum, and its text is looked
			// up under "<TypeName>.null". The key itself is shown when no such string exists.
			if (enumValue == null)
			{
				string text;
				if (Strings.TryGet(enumType.Name + ".null", out text))
					return text;
				return enumType.Name + ".null";
			}
			return GetOptionString(enumValue);
		}

		/// <summary>
		/// Tries the member name as a string key first, then the NameKey of the member's first
		/// PropertyNameAttribute. Returning null makes the base form fall back to the value's
		/// ToString.
		/// </summary>
		private static string GetOptionString(MemberInfo option)
		{
			string text;
			if (Strings.TryGet(option.Name, out text))
				return text;

			object[] attributes = option.GetCustomAttributes(typeof(PropertyNameAttribute), true);
			if (attributes.Length == 0)
				return null;

			PropertyNameAttribute nameAttribute = attributes[0] as PropertyNameAttribute;
			if (nameAttribute == null)
				return null;

			return Strings.Get(nameAttribute.NameKey);
		}
	}
}
