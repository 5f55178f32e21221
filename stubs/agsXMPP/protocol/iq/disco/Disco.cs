// Stands in for agsXMPP (the XMPP library): service discovery (XEP-0030).
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;

namespace agsXMPP.protocol.iq.disco
{
	/// <summary>
	/// Service discovery elements plus DiscoManager, which wraps a query in a get iq and hands it
	/// to the connection's IqGrabber with the callback.
	/// </summary>
	public class DiscoItems : Element
	{
		public DiscoItems()
		{
			TagName = "query";
			Namespace = Uri.DISCO_ITEMS;
		}

		public DiscoItem[] GetDiscoItems()
		{
			return SelectElements<DiscoItem>().ToArray();
		}
	}

	public class DiscoItem : Element
	{
		public DiscoItem()
		{
			TagName = "item";
			Namespace = Uri.DISCO_ITEMS;
		}

		public Jid Jid
		{
			get { return GetAttributeJid("jid"); }
		}

		public string Name
		{
			get { return GetAttribute("name"); }
		}
	}

	public class DiscoInfo : Element
	{
		public DiscoInfo()
		{
			TagName = "query";
			Namespace = Uri.DISCO_INFO;
		}

		public DiscoIdentity[] GetIdentities()
		{
			return SelectElements<DiscoIdentity>().ToArray();
		}

		public DiscoFeature[] GetFeatures()
		{
			return SelectElements<DiscoFeature>().ToArray();
		}
	}

	public class DiscoIdentity : Element
	{
		public DiscoIdentity()
		{
			TagName = "identity";
			Namespace = Uri.DISCO_INFO;
		}

		public string Category
		{
			get { return GetAttribute("category"); }
		}

		public string Type
		{
			get { return GetAttribute("type"); }
		}

		public string Name
		{
			get { return GetAttribute("name"); }
		}
	}

	public class DiscoFeature : Element
	{
		public DiscoFeature()
		{
			TagName = "feature";
			Namespace = Uri.DISCO_INFO;
		}

		public string Var
		{
			get { return GetAttribute("var"); }
		}
	}

	/// <summary>Sends disco#items and disco#info requests; the replies go to the callback.</summary>
	public class DiscoManager
	{
		private XmppClientConnection m_connection;

		public DiscoManager(XmppClientConnection con)
		{
			m_connection = con;
		}

		public void DiscoverItems(Jid to, IqCB cb)
		{
			DiscoverItems(to, null, cb, null);
		}

		public void DiscoverItems(Jid to, string node, IqCB cb, object cbArgs)
		{
			Discover(new DiscoItems(), to, node, cb, cbArgs);
		}

		public void DiscoverInformation(Jid to, IqCB cb, object cbArgs)
		{
			Discover(new DiscoInfo(), to, null, cb, cbArgs);
		}

		private void Discover(Element query, Jid to, string node, IqCB cb, object cbArgs)
		{
			// From stays unset; per RFC 6120 the server stamps the sender's address.
			IQ iq = new IQ(IqType.get, null, to);
			query.SetAttribute("node", node);
			iq.Query = query;
			m_connection.IqGrabber.SendIq(iq, cb, cbArgs);
		}
	}
}
