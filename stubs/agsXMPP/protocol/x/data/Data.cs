// Stands in for agsXMPP (the XMPP library): data forms (jabber:x:data, XEP-0004).
using System.Collections.Generic;
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.x.data
{
	public enum XDataFormType
	{
		form,
		submit,
		cancel,
		result
	}

	/// <summary>Field types; "text-single" is Text_Single and so on.</summary>
	public enum FieldType
	{
		Unknown = -1,
		Boolean,
		Fixed,
		Hidden,
		Jid_Multi,
		Jid_Single,
		List_Multi,
		List_Single,
		Text_Multi,
		Text_Private,
		Text_Single
	}

	public class Data : Element
	{
		public Data()
		{
			TagName = "x";
			Namespace = Uri.X_DATA;
		}

		public Data(XDataFormType type) : this()
		{
			Type = type;
		}

		public XDataFormType Type
		{
			get
			{
				object o = GetAttributeEnum("type", typeof(XDataFormType));
				return (int)o < 0 ? XDataFormType.form : (XDataFormType)o;
			}
			set { SetAttribute("type", value.ToString()); }
		}

		public string Title
		{
			get { return GetTag("title"); }
		}

		public string Instructions
		{
			get { return GetTag("instructions"); }
		}

		/// <summary>The fields of the form itself (not those of reported items).</summary>
		public Field[] GetFields()
		{
			return SelectElements<Field>().ToArray();
		}

		public Field AddField(Field field)
		{
			AddChild(field);
			return field;
		}
	}

	public class Field : Element
	{
		public Field()
		{
			TagName = "field";
			Namespace = Uri.X_DATA;
		}

		public Field(string var, string label, FieldType type) : this()
		{
			Var = var;
			Label = label;
			Type = type;
		}

		public string Var
		{
			get { return GetAttribute("var"); }
			set { SetAttribute("var", value); }
		}

		public string Label
		{
			get { return GetAttribute("label"); }
			set { SetAttribute("label", value); }
		}

		/// <summary>The type; a field without one is Text_Single (XEP-0004 default).</summary>
		public FieldType Type
		{
			get
			{
				if (!HasAttribute("type")) {
					return FieldType.Text_Single;
				}
				return (FieldType)GetAttributeEnum("type", typeof(FieldType));
			}
			set { SetAttributeEnum("type", value); }
		}

		public string GetValue()
		{
			ElementList values = SelectElements("value");
			return values.Count == 0 ? null : values[0].Value;
		}

		/// <summary>True for "1" or "true" (boolean fields).</summary>
		public bool GetValueBool()
		{
			string v = GetValue();
			return v == "1" || v == "true";
		}

		/// <summary>Replaces all values by this one (null leaves none).</summary>
		public void SetValue(string value)
		{
			RemoveValues();
			if (value != null) {
				AddValue(value);
			}
		}

		public void SetValueBool(bool value)
		{
			SetValue(value ? "1" : "0");
		}

		public string[] GetValues()
		{
			return SelectElements("value").ConvertAll(e => e.Value).ToArray();
		}

		public void SetValues(string[] values)
		{
			RemoveValues();
			foreach (string v in values) {
				AddValue(v);
			}
		}

		public void AddValue(string value)
		{
			AddChild(new Element("value", value));
		}

		private void RemoveValues()
		{
			foreach (Element e in SelectElements("value")) {
				e.Remove();
			}
		}

		public Option[] GetOptions()
		{
			return SelectElements<Option>().ToArray();
		}

		public Option AddOption(string label, string value)
		{
			Option o = new Option();
			o.Label = label;
			o.SetValue(value);
			AddChild(o);
			return o;
		}
	}

	public class Option : Element
	{
		public Option()
		{
			TagName = "option";
			Namespace = Uri.X_DATA;
		}

		public string Label
		{
			get { return GetAttribute("label"); }
			set { SetAttribute("label", value); }
		}

		public string GetValue()
		{
			return GetTag("value");
		}

		public void SetValue(string value)
		{
			SetTag("value", value);
		}
	}
}
