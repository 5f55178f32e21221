// Stands in for agsXMPP (the XMPP library): message events (jabber:x:event, XEP-0022).
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.x
{
	public class Event : Element
	{
		public Event()
		{
			TagName = "x";
			Namespace = Uri.X_EVENT;
		}

		public bool Composing
		{
			get { return HasTag("composing"); }
		}
	}
}
