// Stands in for agsXMPP (the XMPP library): the error child of a stanza.
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.client
{
	/// <summary>
	/// Condition's setter writes a dashed tag, ItemNotFound as item-not-found, and adds it without
	/// removing any earlier condition.
	/// </summary>
	public class Error : Element
	{
		public Error()
		{
			TagName = "error";
			Namespace = Uri.CLIENT;
		}

		public Error(ErrorType type, ErrorCondition condition) : this()
		{
			Type = type;
			Condition = condition;
		}

		public ErrorType Type
		{
			get { return (ErrorType)GetAttributeEnum("type", typeof(ErrorType)); }
			set { SetAttributeEnum("type", value); }
		}

		public int Code
		{
			get { return GetAttributeInt("code"); }
			set { SetAttribute("code", value); }
		}

		/// <summary>The defined condition (a child in the xmpp-stanzas namespace, such as
		/// item-not-found = ItemNotFound).</summary>
		public ErrorCondition Condition
		{
			get
			{
				foreach (Node n in ChildNodes) {
					Element e = n as Element;
					if (e != null && e.Namespace == Uri.STANZAS && e.TagName != "text") {
						return (ErrorCondition)ParseEnum(e.TagName.Replace("-", ""), typeof(ErrorCondition));
					}
				}
				return ErrorCondition.UndefinedCondition;
			}
			set
			{
				string name = value == ErrorCondition.UndefinedCondition ? "undefined-condition" : null;
				if (name == null) {
					foreach (char c in value.ToString()) {
						name += char.IsUpper(c) && name != null ? "-" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString();
					}
				}
				AddChild(new Element(name, null, Uri.STANZAS));
			}
		}

		public string ErrorText
		{
			get { return GetTag("text"); }
			set { SetTag("text", value, Uri.STANZAS); }
		}
	}
}
