using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using CalvaVan.Utility;

namespace CalvaVan.IM.UI
{
	/// <summary>
	/// Edits a copy of a settings object: its [VisibleOption] properties, masked where
	/// [HiddenOption], and the [AdvancedOption] ones below a heading of their own. OK hands the copy
	/// back as Settings, and only when it is valid.
	/// </summary>
	public class OptionsForm : LocalizableObjectDisplayForm
	{
		private readonly Dictionary<PropertyInfo, Control> m_options = new Dictionary<PropertyInfo, Control>();

		public OptionsForm(ISettings settings)
		{
			Text = Strings.Get("WindowTitle");
			Settings = (ISettings)((ICloneable)settings).Clone();
			AddOptions(false);
			CreateControl(Strings.Get("AdvancedOptions"), null, false);
			AddOptions(true);
		}

		/// <summary>
		/// Gets the edited copy of the settings.
		/// </summary>
		public ISettings Settings { get; private set; }

		private void AddOptions(bool advanced)
		{
			foreach (PropertyInfo property in Settings.GetType().GetProperties())
			{
				AdvancedOptionAttribute advancedAttribute = AttributeUtility.GetAttribute<AdvancedOptionAttribute>(property);
				if (AttributeUtility.GetAttribute<VisibleOptionAttribute>(property) == null || (advancedAttribute != null && advancedAttribute.Advanced) != advanced)
					continue;
				string name = GetTypeMemberString(Settings.GetType(), property) ?? property.Name;
				bool hidden = AttributeUtility.GetAttribute<HiddenOptionAttribute>(property) != null;
				Control control = CreateControl(name, property.PropertyType, hidden);
				SetControlValue(control, property.PropertyType, property.GetValue(Settings, null));
				m_options[property] = control;
			}
		}

		/// <summary>
		/// On OK the entered values go into the copy; only the changed ones are set, since some
		/// setters reset other settings. Invalid settings keep the form open.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			if (DialogResult == DialogResult.OK)
			{
				try
				{
					foreach (KeyValuePair<PropertyInfo, Control> option in m_options)
					{
						object value = GetControlValue(option.Value);
						object oldValue = option.Key.GetValue(Settings, null);
						// Mono parts the lines of a text box with \n only.
						if (value is string[])
							value = string.Join("\n", (string[])value).Split('\n');
						if (!object.Equals(value, oldValue) && !(oldValue == null && "".Equals(value)))
							option.Key.SetValue(Settings, value, null);
					}
					e.Cancel = !Settings.IsValid;
				}
				catch (FormatException)
				{
					e.Cancel = true;
				}
				catch (OverflowException)
				{
					e.Cancel = true;
				}
				if (e.Cancel)
				{
					MessageBox.Show(Strings.Get("InvalidSettings"), Text);
					DialogResult = DialogResult.None;
				}
			}
			base.OnClosing(e);
		}
	}
}
