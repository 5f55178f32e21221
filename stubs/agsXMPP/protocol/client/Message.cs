// Stands in for agsXMPP (the XMPP library): a message stanza.
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.Base;
using agsXMPP.protocol.extensions.chatstates;
using agsXMPP.protocol.x;

namespace agsXMPP.protocol.client
{
	public class Message : Stanza
	{
		public Message()
		{
			TagName = "message";
			Namespace = Uri.CLIENT;
		}

		public Message(Jid to) : this()
		{
			To = to;
		}

		public Message(Jid to, Jid from) : this(to)
		{
			From = from;
		}

		public Message(Jid to, Jid from, MessageType type, string body) : this(to, from)
		{
			Type = type;
			Body = body;
		}

		public MessageType Type
		{
			get { return (MessageType)GetAttributeEnum("type", typeof(MessageType)); }
			set { SetAttributeEnum("type", value); }
		}

		public string Body
		{
			get { return GetTag("body"); }
			set { SetTag("body", value); }
		}

		public string Subject
		{
			get { return GetTag("subject"); }
			set { SetTag("subject", value); }
		}

		/// <summary>The chat state child (XEP-0085); None when there is none, and setting None removes it.</summary>
		public Chatstate Chatstate
		{
			get
			{
				foreach (Node n in ChildNodes) {
					Element e = n as Element;
					if (e != null && e.Namespace == Uri.CHATSTATES) {
						return (Chatstate)ParseEnum(e.TagName, typeof(Chatstate));
					}
				}
				return Chatstate.None;
			}
			set
			{
				foreach (Node n in new System.Collections.Generic.List<Node>(ChildNodes)) {
					if (n is Element && ((Element)n).Namespace == Uri.CHATSTATES) {
						n.Remove();
					}
				}
				if (value != Chatstate.None) {
					AddChild(new Element(value.ToString(), null, Uri.CHATSTATES));
				}
			}
		}

		/// <summary>The jabber:x:event child (XEP-0022), or null.</summary>
		public Event XEvent
		{
			get { return SelectSingleElement(typeof(Event)) as Event; }
		}

		/// <summary>The delay child (urn:xmpp:delay or jabber:x:delay), or null.</summary>
		public Delay XDelay
		{
			get { return SelectSingleElement(typeof(Delay)) as Delay; }
		}
	}
}
