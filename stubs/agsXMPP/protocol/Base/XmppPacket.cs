// Stands in for agsXMPP (the XMPP library): the base of message, presence and iq.
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;

namespace agsXMPP.protocol.Base
{
	public class XmppPacket : Element
	{
		public Jid From
		{
			get { return GetAttributeJid("from"); }
			set { SetAttribute("from", value); }
		}

		public Jid To
		{
			get { return GetAttributeJid("to"); }
			set { SetAttribute("to", value); }
		}

		/// <summary>Swaps From and To.</summary>
		public void SwitchDirection()
		{
			Jid from = From;
			From = To;
			To = from;
		}
	}

	public class Stanza : XmppPacket
	{
		public string Id
		{
			get { return GetAttribute("id"); }
			set { SetAttribute("id", value); }
		}

		public Error Error
		{
			get { return SelectSingleElement(typeof(Error)) as Error; }
			set
			{
				RemoveTag(typeof(Error));
				if (value != null) {
					AddChild(value);
				}
			}
		}

		/// <summary>Gives the stanza a new id (Id.GetNextId).</summary>
		public void GenerateId()
		{
			Id = agsXMPP.Id.GetNextId();
		}
	}
}
