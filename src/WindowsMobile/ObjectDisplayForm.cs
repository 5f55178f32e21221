/*
 * Builds a scrolling settings dialog from key, value and type triples. AddOption creates one
 * control per key the first time it is seen, chosen by the value's type, and stacks it under a
 * title label down the form. Layout state is a running Y position, a tab counter and text
 * measurements taken with one Graphics, which is created in the constructor and disposed with the
 * form. SetControlValue writes a value into the control, and the indexer reads it back through
 * GetControlValue, converting integers, line arrays, booleans and enum selections. Subclasses
 * supply enum display text through GetTypeMemberString.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using CalvaVan.Utility;

namespace CalvaVan.WindowsMobile
{
	public class ObjectDisplayForm : DialogForm
	{
		private const float defaultDpi = 96f;

		/// <summary>
		/// Next TabIndex; labels and value controls share it, so tab order follows creation order.
		/// </summary>
		private int lastTabIndex;
		/// <summary>
		/// Height of one text line in design units, used to size labels and wrapped check boxes.
		/// </summary>
		private readonly float labelHeight;
		private readonly Graphics measureGraphics;
		private readonly Font measureFont;
		/// <summary>
		/// Text boxes created for int values, so GetControlValue knows to parse their text.
		/// </summary>
		private readonly List<TextBox> integerTextBoxes;
		/// <summary>
		/// One control per option key, filled by AddOption.
		/// </summary>
		private Dictionary<string, Control> values;

		public ObjectDisplayForm()
		{
			measureFont = new Label().Font;
			integerTextBoxes = new List<TextBox>();
			values = new Dictionary<string, Control>();

			AutoScaleDimensions = new SizeF(defaultDpi, defaultDpi);
			AutoScaleMode = AutoScaleMode.Dpi;
			ClientSize = new Size(240, 268);
			MinimizeBox = false;
			AutoScroll = true;

			// This Graphics is kept for all later measuring and released in Dispose.
			measureGraphics = CreateGraphics();
			// This scales the current value, which is the default of the auto property.
			Margin *= measureGraphics.DpiX / defaultDpi;
			labelHeight = MeasureHeight("Sample");
		}

		public float Margin { get; set; }

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				measureGraphics.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Y position where the next control is placed. Title labels move it to their bottom, and
		/// value controls move it to their bottom plus Margin.
		/// </summary>
		protected float NextControlY { get; private set; }

		private float MeasureHeight(string s)
		{
			SizeF size = measureGraphics.MeasureString(s, measureFont);
			// Divides by AutoScaleFactor to turn measured pixels back into the 96 dpi units the
			// layout uses.
			return size.Height / AutoScaleFactor.Height;
		}

		private float MeasureWidth(string s)
		{
			SizeF size = measureGraphics.MeasureString(s, measureFont);
			return size.Width / AutoScaleFactor.Width;
		}

		private void SizeControl(Control control)
		{
			// Estimates the wrapped line count as the number of whole client widths the text
			// fills, plus one, then multiplies by the line height. Text 300 wide in a 240 client
			// gives (int)(1.25 + 1) = 2 lines, so with labelHeight 13 the height is 26.
			control.Height = (int)labelHeight * (int)(MeasureWidth(control.Text) / ClientRectangle.Width + 1f);
		}

		private void AlignControl(Control control)
		{
			// Places the control at the running Y, spans the client width minus Margin on each
			// side, and anchors it so it stretches with the form.
			control.Location = new Point((int)Margin, (int)NextControlY);
			control.Width = (int)(ClientRectangle.Width - 2f * Margin);
			control.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			Controls.Add(control);
		}

		protected Control CreateControl(string valueName, Type valueType, bool hidden)
		{
			Label titleLabel;
			return CreateControl(valueName, valueType, hidden, out titleLabel);
		}

		protected Control CreateControl(string valueName, Type valueType, bool hidden, out Label titleLabel)
		{
			// A null type yields only a title label plus a margin, acting as a section heading,
			// and returns no control.
			if (valueType == null)
			{
				titleLabel = CreateTitleLabel(valueName);
				NextControlY += Margin;
				return null;
			}

			Control control;
			if (valueType.Equals(typeof(string)))
			{
				titleLabel = CreateTitleLabel(valueName);
				TextBox textBox = new TextBox();
				if (hidden)
					textBox.PasswordChar = '•';
				AlignControl(textBox);
				textBox.KeyDown += new KeyEventHandler(Handlers.TextBoxTabHandler);
				control = textBox;
			}
			else if (valueType.Equals(typeof(int)))
			{
				titleLabel = CreateTitleLabel(valueName);
				TextBox textBox = new TextBox();
				if (hidden)
					textBox.PasswordChar = '•';
				AlignControl(textBox);
				textBox.KeyDown += new KeyEventHandler(Handlers.TextBoxTabHandler);
				integerTextBoxes.Add(textBox);
				textBox.Validating += new CancelEventHandler(Handlers.ValidateInteger);
				control = textBox;
			}
			else if (valueType.Equals(typeof(string[])))
			{
				titleLabel = CreateTitleLabel(valueName);
				TextBox textBox = new TextBox();
				textBox.Multiline = true;
				// Set before AlignControl, which changes only location and width, so the box stays
				// three lines high.
				textBox.Height = (int)(3f * labelHeight);
				if (hidden)
					textBox.PasswordChar = '•';
				AlignControl(textBox);
				textBox.KeyDown += new KeyEventHandler(Handlers.TextBoxTabHandler);
				control = textBox;
			}
			else if (valueType.Equals(typeof(bool)))
			{
				// A boolean carries its title as the check box text, so no separate label is made.
				titleLabel = null;
				CheckBox checkBox = new CheckBox();
				checkBox.Text = valueName ?? string.Empty;
				AlignControl(checkBox);
				SizeControl(checkBox);
				control = checkBox;
			}
			else if (valueType.IsEnum ||
				(valueType.IsGenericType && valueType.GetGenericTypeDefinition() == typeof(Nullable<>) && valueType.GetGenericArguments()[0].IsEnum))
			{
				Type enumType = valueType.IsEnum ? valueType : valueType.GetGenericArguments()[0];
				// Only the Nullable<enum> case is generic, so this tells the two enum cases apart.
				bool nullable = valueType.IsGenericType;

				titleLabel = CreateTitleLabel(valueName);
				ComboBox comboBox = new ComboBox();

				object[] enumValues = EnumUtility.GetEnumValues(enumType);
				FieldInfo[] fields = enumType.GetFields(BindingFlags.Static | BindingFlags.Public);
				// One slot per enum value, plus one trailing slot for null when nullable.
				KeyValuePair<object, string>[] items = new KeyValuePair<object, string>[enumValues.Length + (nullable ? 1 : 0)];
				for (int i = 0; i < enumValues.Length; i++)
				{
					// Pairs each value with the field at the same index. A null text from
					// GetTypeMemberString falls back to the value's ToString.
					string text = GetTypeMemberString(enumType, fields[i]) ?? enumValues[i].ToString();
					items[i] = new KeyValuePair<object, string>(enumValues[i], text);
				}
				if (nullable)
					items[enumValues.Length] = new KeyValuePair<object, string>(null, GetTypeMemberString(enumType, null));

				// Each item binds its Key as the value returned by SelectedValue and its Value as
				// the text shown.
				comboBox.DataSource = items;
				comboBox.DisplayMember = "Value";
				comboBox.ValueMember = "Key";
				AlignControl(comboBox);
				// Mono fills a bound combo box only when its own binding context is set.
				comboBox.BindingContext = BindingContext;
				comboBox.KeyDown += new KeyEventHandler(Handlers.LeftRightTabHandler);
				control = comboBox;
			}
			else
			{
				titleLabel = CreateTitleLabel(valueName);
				// Other types show read-only text. The label starts empty, so SizeControl gives it
				// one line, and SetControlValue sets its text later.
				Label label = new Label();
				SizeControl(label);
				AlignControl(label);
				control = label;
			}

			// Applied after the control, which sits below its title label.
			NextControlY = control.Bottom + Margin;
			control.TabIndex = lastTabIndex++;
			return control;
		}

		private Label CreateTitleLabel(string title)
		{
			// A null title adds nothing and leaves NextControlY unchanged, so the control goes
			// where the label would have been.
			if (title != null)
			{
				Label label = new Label();
				AlignControl(label);
				label.Text = title;
				SizeControl(label);
				label.TabIndex = lastTabIndex++;
				// No margin is added here, so the value control sits directly under its title.
				NextControlY = label.Bottom;
				return label;
			}
			return null;
		}

		protected object GetControlValue(Control control)
		{
			if (control is TextBox)
			{
				TextBox textBox = (TextBox)control;
				// int.Parse throws a FormatException on text that is not a whole number.
				if (integerTextBoxes.Contains(textBox))
					return int.Parse(textBox.Text);
				if (textBox.Multiline)
					return textBox.Text.Replace("\r\n", "\r").Split(new char[] { '\r' });
				return textBox.Text;
			}
			if (control is CheckBox)
				return ((CheckBox)control).Checked;
			if (control is ComboBox)
				return ((ComboBox)control).SelectedValue;
			if (control is Label)
				return control.Text;

			// Only the control types this form creates are handled.
			throw new InvalidOperationException("Unknown option control.");
		}

		protected static void SetControlValue(Control control, Type valueType, object value)
		{
			// A Nullable<enum> takes the path of its enum.
			Type enumType = Nullable.GetUnderlyingType(valueType) ?? valueType;
			if (valueType.Equals(typeof(string)))
			{
				control.Text = (string)value;
			}
			else if (valueType.Equals(typeof(int)))
			{
				control.Text = value.ToString();
			}
			else if (valueType.Equals(typeof(string[])))
			{
				// A plain string is shown as it is.
				if (value is string)
				{
					control.Text = (string)value;
				}
				else if (value is string[])
				{
					StringBuilder builder = new StringBuilder();
					string[] lines = (string[])value;
					// Joins the lines with \r\n and no trailing break; an empty array leaves the
					// text empty.
					for (int i = 0; i < lines.Length - 1; i++)
					{
						builder.Append(lines[i]);
						builder.Append("\r\n");
					}
					if (lines.Length > 0)
						builder.Append(lines[lines.Length - 1]);
					control.Text = builder.ToString();
				}
			}
			else if (valueType.Equals(typeof(bool)))
			{
				((CheckBox)control).Checked = (bool)value;
			}
			else if (enumType.IsEnum)
			{
				// The selected index is the value's position among the enum's public fields,
				// assuming that matches the combo's item order; a null value selects the null
				// entry of a Nullable<enum>, after them.
				FieldInfo[] fields = enumType.GetFields(BindingFlags.Static | BindingFlags.Public);
				// The extra last slot stays null, which is why a null value finds the index just
				// past the fields.
				object[] fieldValues = new object[fields.Length + 1];
				for (int i = 0; i < fields.Length; i++)
					fieldValues[i] = fields[i].GetValue(null);
				((ComboBox)control).SelectedIndex = Array.IndexOf<object>(fieldValues, value);
			}
			else
			{
				// Any other type is shown as its ToString text.
				control.Text = value.ToString();
			}
		}

		protected virtual string GetTypeMemberString(Type enumType, MemberInfo enumValue)
		{
			// Returning null makes CreateControl show each enum value's ToString.
			return null;
		}

		public object this[string key]
		{
			// Throws KeyNotFoundException for a key never passed to AddOption.
			get { return GetControlValue(values[key]); }
		}

		public void AddOption(string key, object value, Type valueType)
		{
			// The key doubles as the title. Later calls with the same key only update the value,
			// keeping the first control and its type.
			if (!values.ContainsKey(key))
				values[key] = CreateControl(key, valueType, false);
			SetControlValue(values[key], valueType, value);
		}
	}
}
