/*
 * Turns each field of a data form or registration query into a control plus a writer closure that
 * copies the control's value back into the field's element. The element is untouched until
 * OnClosing runs the writers, and only when the dialog ends with OK. A data form of type form also
 * gets a last writer marking it as a submission.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.iq.register;
using agsXMPP.protocol.x.data;

namespace CalvaVan.IM.UI
{
	/// <summary>
	/// Shows a data form (XEP-0004) or a registration query (XEP-0077) as fields. On OK the values
	/// entered are written back into that element, which the caller then sends.
	/// </summary>
	public class XDataForm : LocalizableObjectDisplayForm
	{
		/// <summary>
		/// Run in the order they were added: one per editable field, plus the submit marker.
		/// </summary>
		private readonly List<Action> m_writers = new List<Action>();

		/// <summary>
		/// A registration query shows its data form when it has one, else its plain fields.
		/// </summary>
		public XDataForm(Register register)
		{
			Text = Strings.Get("WindowTitle");
			// With a data form present, the plain child elements get no controls and are left as
			// they are.
			if (register.Data != null)
			{
				AddFields(register.Data);
				return;
			}
			foreach (Node node in register.ChildNodes)
			{
				Element field = node as Element;
				if (field == null)
					continue;
				switch (field.TagName)
				{
					case "instructions":
						CreateControl(field.Value, null, false);
						break;
					// These children get no control and no writer, so they stay as received.
					case "registered":
					case "remove":
					case "key":
						break;
					default:
						// The tag name is the label and only a password element is masked; field
						// is declared inside the loop, so each lambda writes its own element.
						AddText(field.TagName, field.Value, field.TagName == "password", v => field.Value = v);
						break;
				}
			}
		}

		public XDataForm(Data data)
		{
			Text = Strings.Get("WindowTitle");
			AddFields(data);
		}

		private void AddFields(Data data)
		{
			if (!string.IsNullOrEmpty(data.Title))
				Text = data.Title;
			if (!string.IsNullOrEmpty(data.Instructions))
				CreateControl(data.Instructions, null, false);

			foreach (Field field in data.GetFields())
			{
				string label = field.Label ?? field.Var;
				Option[] options = field.GetOptions();
				switch (field.Type)
				{
					// No control and no writer, so the value stays unchanged.
					case FieldType.Hidden:
						break;
					case FieldType.Fixed:
						CreateControl(field.GetValue(), null, false);
						break;
					case FieldType.Boolean:
						CheckBox checkBox = (CheckBox)CreateControl(label, typeof(bool), false);
						checkBox.Checked = field.GetValueBool();
						m_writers.Add(() => field.SetValueBool(checkBox.Checked));
						break;
					case FieldType.List_Multi:
						// A check box an option.
						CreateControl(label, null, false);
						// With values {a, c} and options a, b, c, the first and third boxes start
						// checked.
						List<string> values = new List<string>(field.GetValues());
						CheckBox[] optionBoxes = new CheckBox[options.Length];
						for (int i = 0; i < options.Length; i++)
						{
							optionBoxes[i] = (CheckBox)CreateControl(options[i].Label ?? options[i].GetValue(), typeof(bool), false);
							optionBoxes[i].Checked = values.Contains(options[i].GetValue());
						}
						m_writers.Add(delegate
						{
							List<string> selected = new List<string>();
							for (int i = 0; i < options.Length; i++)
							{
								if (optionBoxes[i].Checked)
									selected.Add(options[i].GetValue());
							}
							// The checked values replace all earlier ones; none checked sets an
							// empty array.
							field.SetValues(selected.ToArray());
						});
						break;
					case FieldType.List_Single:
						// A combo box takes the place of the text box made for the field.
						Control textBox = CreateControl(label, typeof(string), false);
						ComboBox comboBox = new ComboBox();
						comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
						// Copying bounds, anchor and tab order puts the combo box in the text
						// box's place before that box is removed and disposed.
						comboBox.Bounds = textBox.Bounds;
						comboBox.Anchor = textBox.Anchor;
						comboBox.TabIndex = textBox.TabIndex;
						Controls.Remove(textBox);
						textBox.Dispose();
						Controls.Add(comboBox);
						foreach (Option option in options)
							comboBox.Items.Add(option.Label ?? option.GetValue());
						// FindIndex gives -1 when no option holds the current value, which leaves
						// nothing selected.
						comboBox.SelectedIndex = Array.FindIndex(options, o => o.GetValue() == field.GetValue());
						m_writers.Add(delegate
						{
							if (comboBox.SelectedIndex >= 0)
								field.SetValue(options[comboBox.SelectedIndex].GetValue());
						});
						break;
					case FieldType.Text_Multi:
					case FieldType.Jid_Multi:
						Control multiBox = CreateControl(label, typeof(string[]), false);
						SetControlValue(multiBox, typeof(string[]), field.GetValues());
						m_writers.Add(() => field.SetValues(multiBox.Text.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None)));
						break;
					default:
						// Any type not handled above becomes one text box, masked only for
						// text-private.
						AddText(label, field.GetValue(), field.Type == FieldType.Text_Private, v => field.SetValue(v));
						break;
				}
			}
			// A filled form goes back as a submission.
			if (data.Type == XDataFormType.form)
				m_writers.Add(() => data.Type = XDataFormType.submit);
		}

		private void AddText(string label, string value, bool hidden, Action<string> write)
		{
			Control textBox = CreateControl(label, typeof(string), hidden);
			textBox.Text = value;
			m_writers.Add(() => write(textBox.Text));
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			if (DialogResult == DialogResult.OK)
			{
				foreach (Action write in m_writers)
					write();
			}
			base.OnClosing(e);
		}
	}
}
