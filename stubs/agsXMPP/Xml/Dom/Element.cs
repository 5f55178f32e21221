// Stands in for agsXMPP (the XMPP library): an XML element that builds stanzas and reads them back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace agsXMPP.Xml.Dom
{
	public class Element : Node
	{
		private Dictionary<string, string> m_attributes = new Dictionary<string, string>();
		private string m_value = string.Empty;

		public Element()
		{
		}

		public Element(string tagName)
		{
			TagName = tagName;
		}

		public Element(string tagName, string tagText) : this(tagName)
		{
			Value = tagText;
		}

		public Element(string tagName, string tagText, string ns) : this(tagName, tagText)
		{
			Namespace = ns;
		}

		public string TagName { get; set; }

		public string Prefix { get; set; }

		/// <summary>The xmlns attribute, or the namespace inherited from the parent.</summary>
		public string Namespace
		{
			get
			{
				string ns = GetAttribute("xmlns");
				if (ns == null && Parent is Element) {
					return ((Element)Parent).Namespace;
				}
				return ns;
			}
			set { SetAttribute("xmlns", value); }
		}

		/// <summary>The text of the element; never null.</summary>
		public override string Value
		{
			get { return m_value; }
			set { m_value = value ?? string.Empty; }
		}

		public Dictionary<string, string> Attributes
		{
			get { return m_attributes; }
		}

		#region Attributes
		public string GetAttribute(string name)
		{
			string v;
			return m_attributes.TryGetValue(name, out v) ? v : null;
		}

		/// <summary>Sets an attribute; null removes it.</summary>
		public void SetAttribute(string name, string value)
		{
			if (value == null) {
				m_attributes.Remove(name);
			} else {
				m_attributes[name] = value;
			}
		}

		public void SetAttribute(string name, int value)
		{
			SetAttribute(name, value.ToString(CultureInfo.InvariantCulture));
		}

		public void SetAttribute(string name, long value)
		{
			SetAttribute(name, value.ToString(CultureInfo.InvariantCulture));
		}

		public void SetAttribute(string name, Jid value)
		{
			SetAttribute(name, value == null ? null : value.ToString());
		}

		public bool HasAttribute(string name)
		{
			return m_attributes.ContainsKey(name);
		}

		public int GetAttributeInt(string name)
		{
			int i;
			return int.TryParse(GetAttribute(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : 0;
		}

		public long GetAttributeLong(string name)
		{
			long l;
			return long.TryParse(GetAttribute(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out l) ? l : 0;
		}

		public bool GetAttributeBool(string name)
		{
			string v = GetAttribute(name);
			return v == "true" || v == "1";
		}

		public Jid GetAttributeJid(string name)
		{
			string v = GetAttribute(name);
			return v == null ? null : new Jid(v);
		}

		/// <summary>Parses an attribute into an enum ("-" in the XML is "_" in the member name);
		/// returns -1 when the attribute is missing or unknown.</summary>
		public object GetAttributeEnum(string name, Type enumType)
		{
			return ParseEnum(GetAttribute(name), enumType);
		}

		/// <summary>Sets an enum attribute; negative values (NONE, normal, available) remove it.</summary>
		protected void SetAttributeEnum(string name, object value)
		{
			SetAttribute(name, EnumToString(value));
		}

		internal static object ParseEnum(string value, Type enumType)
		{
			if (value != null) {
				string name = value.Replace('-', '_');
				if (Enum.IsDefined(enumType, name)) {
					return Enum.Parse(enumType, name);
				}
				foreach (string n in Enum.GetNames(enumType)) {
					if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) {
						return Enum.Parse(enumType, n);
					}
				}
			}
			return Enum.ToObject(enumType, -1);
		}

		internal static string EnumToString(object value)
		{
			if (Convert.ToInt32(value) < 0) {
				return null;
			}
			return value.ToString().Replace('_', '-').ToLowerInvariant();
		}
		#endregion

		#region Tags
		/// <summary>The text of the first element with that tag, or null.</summary>
		public string GetTag(string tagName)
		{
			Element e = SelectSingleElement(tagName);
			return e == null ? null : e.Value;
		}

		/// <summary>Adds an empty child with that tag unless there is one.</summary>
		public void SetTag(string tagName)
		{
			if (!HasTag(tagName)) {
				AddChild(new Element(tagName));
			}
		}

		/// <summary>Sets the text of the child with that tag, adding it if needed; null removes it.</summary>
		public void SetTag(string tagName, string tagText)
		{
			if (tagText == null) {
				RemoveTag(tagName);
				return;
			}
			Element e = SelectSingleElement(tagName);
			if (e == null) {
				AddChild(new Element(tagName, tagText));
			} else {
				e.Value = tagText;
			}
		}

		public void SetTag(string tagName, string tagText, string ns)
		{
			RemoveTag(tagName);
			AddChild(new Element(tagName, tagText, ns));
		}

		public bool HasTag(string tagName)
		{
			return SelectSingleElement(tagName) != null;
		}

		public bool HasTag(Type type)
		{
			return SelectSingleElement(type) != null;
		}

		public bool RemoveTag(string tagName)
		{
			Element e = SelectSingleElement(tagName);
			if (e != null) {
				e.Remove();
			}
			return e != null;
		}

		public bool RemoveTag(Type type)
		{
			Element e = SelectSingleElement(type);
			if (e != null) {
				e.Remove();
			}
			return e != null;
		}
		#endregion

		#region Select
		/// <summary>The first element that matches, direct children first, then their subtrees.</summary>
		private Element Find(Predicate<Element> match)
		{
			foreach (Node n in ChildNodes) {
				Element e = n as Element;
				if (e != null && match(e)) {
					return e;
				}
			}
			foreach (Node n in ChildNodes) {
				Element e = n as Element;
				if (e != null && (e = e.Find(match)) != null) {
					return e;
				}
			}
			return null;
		}

		public Element SelectSingleElement(string tagName)
		{
			return Find(e => e.TagName == tagName);
		}

		public Element SelectSingleElement(string tagName, string ns)
		{
			return Find(e => e.TagName == tagName && e.Namespace == ns);
		}

		public Element SelectSingleElement(Type type)
		{
			return Find(e => e.GetType() == type);
		}

		/// <summary>Direct children with that tag.</summary>
		public ElementList SelectElements(string tagName)
		{
			ElementList list = new ElementList();
			foreach (Node n in ChildNodes) {
				Element e = n as Element;
				if (e != null && e.TagName == tagName) {
					list.Add(e);
				}
			}
			return list;
		}

		/// <summary>Direct children of that type.</summary>
		public ElementList SelectElements(Type type)
		{
			ElementList list = new ElementList();
			foreach (Node n in ChildNodes) {
				if (n != null && n.GetType() == type) {
					list.Add((Element)n);
				}
			}
			return list;
		}

		public List<T> SelectElements<T>() where T : Element
		{
			return SelectElements(typeof(T)).ConvertAll(e => (T)e);
		}
		#endregion

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			Write(sb);
			return sb.ToString();
		}

		private void Write(StringBuilder sb)
		{
			string name = string.IsNullOrEmpty(Prefix) ? TagName : Prefix + ":" + TagName;
			sb.Append('<').Append(name);
			foreach (KeyValuePair<string, string> a in m_attributes) {
				sb.Append(' ').Append(a.Key).Append("=\"").Append(Escape(a.Value, true)).Append('"');
			}
			if (m_value.Length == 0 && ChildNodes.Count == 0) {
				sb.Append("/>");
				return;
			}
			sb.Append('>').Append(Escape(m_value, false));
			foreach (Node n in ChildNodes) {
				Element e = n as Element;
				if (e != null) {
					e.Write(sb);
				}
			}
			sb.Append("</").Append(name).Append('>');
		}

		private static string Escape(string s, bool attribute)
		{
			s = s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
			return attribute ? s.Replace("\"", "&quot;") : s;
		}
	}
}
