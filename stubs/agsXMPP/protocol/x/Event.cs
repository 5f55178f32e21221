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

		public bool Offline
		{
			get { return HasTag("offline"); }
			set { SetFlag("offline", value); }
		}

		public bool Delivered
		{
			get { return HasTag("delivered"); }
			set { SetFlag("delivered", value); }
		}

		public bool Displayed
		{
			get { return HasTag("displayed"); }
			set { SetFlag("displayed", value); }
		}

		public bool Composing
		{
			get { return HasTag("composing"); }
			set { SetFlag("composing", value); }
		}

		public string Id
		{
			get { return GetTag("id"); }
			set { SetTag("id", value); }
		}

		private void SetFlag(string tag, bool value)
		{
			if (value) {
				SetTag(tag);
			} else {
				RemoveTag(tag);
			}
		}
	}
}
