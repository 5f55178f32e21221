// Stands in for agsXMPP (the XMPP library): namespace names (internal: a public agsXMPP.Uri would hide System.Uri).
namespace agsXMPP
{
	/// <summary>
	/// Internal here, so only this assembly can name these constants. In agsXMPP the Uri class is
	/// public, and code outside the library uses its constants directly.
	/// </summary>
	internal static class Uri
	{
		public const string STREAM = "http://etherx.jabber.org/streams";
		public const string CLIENT = "jabber:client";
		public const string SASL = "urn:ietf:params:xml:ns:xmpp-sasl";
		public const string BIND = "urn:ietf:params:xml:ns:xmpp-bind";
		public const string SESSION = "urn:ietf:params:xml:ns:xmpp-session";
		public const string STANZAS = "urn:ietf:params:xml:ns:xmpp-stanzas";
		public const string IQ_ROSTER = "jabber:iq:roster";
		public const string IQ_REGISTER = "jabber:iq:register";
		public const string VCARD = "vcard-temp";
		public const string DISCO_ITEMS = "http://jabber.org/protocol/disco#items";
		public const string DISCO_INFO = "http://jabber.org/protocol/disco#info";
		public const string BYTESTREAMS = "http://jabber.org/protocol/bytestreams";
		public const string SI = "http://jabber.org/protocol/si";
		public const string SI_FILE_TRANSFER = "http://jabber.org/protocol/si/profile/file-transfer";
		public const string FEATURE_NEG = "http://jabber.org/protocol/feature-neg";
		public const string X_DATA = "jabber:x:data";
		public const string COMMANDS = "http://jabber.org/protocol/commands";
		public const string CHATSTATES = "http://jabber.org/protocol/chatstates";
		public const string MSG_RECEIPT = "urn:xmpp:receipts";
		public const string X_EVENT = "jabber:x:event";
		public const string X_DELAY = "jabber:x:delay";
		public const string DELAY = "urn:xmpp:delay";
		public const string MUC = "http://jabber.org/protocol/muc";
		public const string MUC_USER = "http://jabber.org/protocol/muc#user";
		public const string MUC_ADMIN = "http://jabber.org/protocol/muc#admin";
	}
}
