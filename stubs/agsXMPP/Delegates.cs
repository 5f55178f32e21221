// Stands in for agsXMPP (the XMPP library): event handler shapes.
using System;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using agsXMPP.Xml.Dom;

namespace agsXMPP
{
	public delegate void ObjectHandler(object sender);
	public delegate void ErrorHandler(object sender, Exception ex);
	public delegate void XmlHandler(object sender, string xml);
	public delegate void XmppElementHandler(object sender, Element e);
	public delegate void MessageHandler(object sender, Message msg);
	public delegate void PresenceHandler(object sender, Presence pres);
	public delegate void IqHandler(object sender, IQ iq);
	public delegate void IqCB(object sender, IQ iq, object data);
	public delegate void RosterHandler(object sender, RosterItem item);
	public delegate void XmppConnectionStateHandler(object sender, XmppConnectionState state);

	/// <summary>
	/// Has no Securing state, unlike agsXMPP, whose connection enters that state while it
	/// negotiates TLS.
	/// </summary>
	public enum XmppConnectionState
	{
		Disconnected,
		Connecting,
		Connected,
		Authenticating,
		Authenticated,
		Binding,
		Binded,
		StartSession,
		SessionStarted,
		Registering,
		Registered
	}
}
