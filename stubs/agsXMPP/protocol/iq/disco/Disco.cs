// Stands in for agsXMPP (the XMPP library): service discovery (XEP-0030).
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;

namespace agsXMPP.protocol.iq.disco
{
	public class DiscoItems : Element
	{
		public DiscoItems()
		{
			TagName = "query";
			Namespace = Uri.DISCO_ITEMS;
		}

		public string Node
		{
			get { return GetAttribute("node"); }
			set { SetAttribute("node", value); }
		}

		public DiscoItem[] GetDiscoItems()
		{
			return SelectElements<DiscoItem>().ToArray();
		}

		public DiscoItem AddDiscoItem()
		{
			DiscoItem item = new DiscoItem();
			AddChild(item);
			return item;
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
			set { SetAttribute("jid", value); }
		}

		public string Name
		{
			get { return GetAttribute("name"); }
			set { SetAttribute("name", value); }
		}

		public string Node
		{
			get { return GetAttribute("node"); }
			set { SetAttribute("node", value); }
		}
	}

	public class DiscoInfo : Element
	{
		public DiscoInfo()
		{
			TagName = "query";
			Namespace = Uri.DISCO_INFO;
		}

		public string Node
		{
			get { return GetAttribute("node"); }
			set { SetAttribute("node", value); }
		}

		public DiscoIdentity[] GetIdentities()
		{
			return SelectElements<DiscoIdentity>().ToArray();
		}

		public DiscoFeature[] GetFeatures()
		{
			return SelectElements<DiscoFeature>().ToArray();
		}

		public bool HasFeature(string var)
		{
			return System.Array.Exists(GetFeatures(), f => f.Var == var);
		}

		public DiscoIdentity AddIdentity(DiscoIdentity id)
		{
			AddChild(id);
			return id;
		}

		public DiscoFeature AddFeature(DiscoFeature f)
		{
			AddChild(f);
			return f;
		}
	}

	public class DiscoIdentity : Element
	{
		public DiscoIdentity()
		{
			TagName = "identity";
			Namespace = Uri.DISCO_INFO;
		}

		public DiscoIdentity(string type, string name, string category) : this()
		{
			Type = type;
			Name = name;
			Category = category;
		}

		public string Category
		{
			get { return GetAttribute("category"); }
			set { SetAttribute("category", value); }
		}

		public string Type
		{
			get { return GetAttribute("type"); }
			set { SetAttribute("type", value); }
		}

		public string Name
		{
			get { return GetAttribute("name"); }
			set { SetAttribute("name", value); }
		}
	}

	public class DiscoFeature : Element
	{
		public DiscoFeature()
		{
			TagName = "feature";
			Namespace = Uri.DISCO_INFO;
		}

		public DiscoFeature(string var) : this()
		{
			Var = var;
		}

		public string Var
		{
			get { return GetAttribute("var"); }
			set { SetAttribute("var", value); }
		}
	}

	public class DiscoItemsIq : IQ
	{
		public DiscoItemsIq(IqType type)
		{
			Type = type;
			Query = new DiscoItems();
			GenerateId();
		}

		public new DiscoItems Query
		{
			get { return (DiscoItems)SelectSingleElement(typeof(DiscoItems)); }
			set { base.Query = value; }
		}
	}

	public class DiscoInfoIq : IQ
	{
		public DiscoInfoIq(IqType type)
		{
			Type = type;
			Query = new DiscoInfo();
			GenerateId();
		}

		public new DiscoInfo Query
		{
			get { return (DiscoInfo)SelectSingleElement(typeof(DiscoInfo)); }
			set { base.Query = value; }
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

		public void DiscoverItems(Jid to)
		{
			DiscoverItems(to, null, null, null);
		}

		public void DiscoverItems(Jid to, IqCB cb)
		{
			DiscoverItems(to, null, cb, null);
		}

		public void DiscoverItems(Jid to, IqCB cb, object cbArgs)
		{
			DiscoverItems(to, null, cb, cbArgs);
		}

		public void DiscoverItems(Jid to, string node, IqCB cb)
		{
			DiscoverItems(to, node, cb, null);
		}

		public void DiscoverItems(Jid to, string node, IqCB cb, object cbArgs)
		{
			DiscoItemsIq iq = new DiscoItemsIq(IqType.get);
			iq.To = to;
			iq.Query.Node = node;
			m_connection.IqGrabber.SendIq(iq, cb, cbArgs);
		}

		public void DiscoverInformation(Jid to)
		{
			DiscoverInformation(to, null, null, null);
		}

		public void DiscoverInformation(Jid to, IqCB cb)
		{
			DiscoverInformation(to, null, cb, null);
		}

		public void DiscoverInformation(Jid to, IqCB cb, object cbArgs)
		{
			DiscoverInformation(to, null, cb, cbArgs);
		}

		public void DiscoverInformation(Jid to, string node, IqCB cb, object cbArgs)
		{
			DiscoInfoIq iq = new DiscoInfoIq(IqType.get);
			iq.To = to;
			iq.Query.Node = node;
			m_connection.IqGrabber.SendIq(iq, cb, cbArgs);
		}
	}
}
