// Stands in for agsXMPP (the XMPP library): an iq stanza.
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.Base;
using agsXMPP.protocol.iq.vcard;

namespace agsXMPP.protocol.client
{
	public class IQ : Stanza
	{
		public IQ()
		{
			TagName = "iq";
			Namespace = Uri.CLIENT;
		}

		public IQ(IqType type) : this()
		{
			Type = type;
		}

		public IQ(Jid from, Jid to) : this()
		{
			From = from;
			To = to;
		}

		public IQ(IqType type, Jid from, Jid to) : this(from, to)
		{
			Type = type;
		}

		public IqType Type
		{
			get { return (IqType)GetAttributeEnum("type", typeof(IqType)); }
			set { SetAttributeEnum("type", value); }
		}

		/// <summary>The query child (any namespace); setting it replaces the old one.</summary>
		public Element Query
		{
			get { return SelectSingleElement("query"); }
			set
			{
				RemoveTag("query");
				if (value != null) {
					AddChild(value);
				}
			}
		}

		public Vcard Vcard
		{
			get { return SelectSingleElement(typeof(Vcard)) as Vcard; }
			set
			{
				RemoveTag(typeof(Vcard));
				if (value != null) {
					AddChild(value);
				}
			}
		}
	}
}
