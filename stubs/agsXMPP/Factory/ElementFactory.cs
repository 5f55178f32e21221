// Stands in for agsXMPP (the XMPP library): creates received elements typed by tag and namespace.
using System;
using System.Collections.Generic;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using agsXMPP.protocol.iq.vcard;
using agsXMPP.protocol.iq.disco;
using agsXMPP.protocol.iq.register;
using agsXMPP.protocol.extensions.bytestreams;
using agsXMPP.protocol.extensions.si;
using agsXMPP.protocol.extensions.featureneg;
using agsXMPP.protocol.extensions.commands;
using agsXMPP.protocol.extensions.msgreceipts;
using agsXMPP.protocol.x;
using agsXMPP.protocol.x.data;

namespace agsXMPP.Factory
{
	public static class ElementFactory
	{
		private static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>();

		/// <summary>
		/// Registers only these tag and namespace pairs. Any other received element, such as a chat
		/// state or a MUC x element, comes back from GetElement as a plain Element. agsXMPP's
		/// factory registers many more typed elements, MUC and chat states among them.
		/// </summary>
		static ElementFactory()
		{
			AddElementType("message", Uri.CLIENT, typeof(Message));
			AddElementType("presence", Uri.CLIENT, typeof(Presence));
			AddElementType("iq", Uri.CLIENT, typeof(IQ));
			AddElementType("error", Uri.CLIENT, typeof(Error));
			AddElementType("query", Uri.IQ_ROSTER, typeof(Roster));
			AddElementType("item", Uri.IQ_ROSTER, typeof(RosterItem));
			AddElementType("group", Uri.IQ_ROSTER, typeof(Group));
			AddElementType("vCard", Uri.VCARD, typeof(Vcard));
			AddElementType("N", Uri.VCARD, typeof(Name));
			AddElementType("PHOTO", Uri.VCARD, typeof(Photo));
			AddElementType("query", Uri.DISCO_ITEMS, typeof(DiscoItems));
			AddElementType("item", Uri.DISCO_ITEMS, typeof(DiscoItem));
			AddElementType("query", Uri.DISCO_INFO, typeof(DiscoInfo));
			AddElementType("identity", Uri.DISCO_INFO, typeof(DiscoIdentity));
			AddElementType("feature", Uri.DISCO_INFO, typeof(DiscoFeature));
			AddElementType("query", Uri.IQ_REGISTER, typeof(Register));
			AddElementType("query", Uri.BYTESTREAMS, typeof(ByteStream));
			AddElementType("streamhost", Uri.BYTESTREAMS, typeof(StreamHost));
			AddElementType("streamhost-used", Uri.BYTESTREAMS, typeof(StreamHostUsed));
			AddElementType("activate", Uri.BYTESTREAMS, typeof(Activate));
			AddElementType("si", Uri.SI, typeof(SI));
			AddElementType("file", Uri.SI_FILE_TRANSFER, typeof(agsXMPP.protocol.extensions.filetransfer.File));
			AddElementType("feature", Uri.FEATURE_NEG, typeof(FeatureNeg));
			AddElementType("x", Uri.X_DATA, typeof(Data));
			AddElementType("field", Uri.X_DATA, typeof(Field));
			AddElementType("option", Uri.X_DATA, typeof(Option));
			AddElementType("command", Uri.COMMANDS, typeof(Command));
			AddElementType("note", Uri.COMMANDS, typeof(Note));
			AddElementType("request", Uri.MSG_RECEIPT, typeof(Request));
			AddElementType("received", Uri.MSG_RECEIPT, typeof(Received));
			AddElementType("x", Uri.X_EVENT, typeof(Event));
			AddElementType("x", Uri.X_DELAY, typeof(Delay));
			AddElementType("delay", Uri.DELAY, typeof(Delay));
		}

		/// <summary>Received elements with that tag and namespace become instances of t
		/// (t needs a public parameterless constructor).</summary>
		public static void AddElementType(string tag, string ns, Type t)
		{
			lock (s_types) {
				s_types[ns + "|" + tag] = t;
			}
		}

		public static Element GetElement(string prefix, string tag, string ns)
		{
			Type t;
			lock (s_types) {
				s_types.TryGetValue(ns + "|" + tag, out t);
			}
			Element e = t == null ? new Element() : (Element)Activator.CreateInstance(t);
			e.TagName = tag;
			e.Prefix = string.IsNullOrEmpty(prefix) ? null : prefix;
			e.Attributes.Clear();
			e.RemoveAllChildNodes();
			e.Value = null;
			return e;
		}
	}
}
