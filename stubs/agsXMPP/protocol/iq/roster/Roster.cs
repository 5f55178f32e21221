// Stands in for agsXMPP (the XMPP library): the roster (jabber:iq:roster).
using System.Collections.Generic;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;

namespace agsXMPP.protocol.iq.roster
{
	public enum SubscriptionType
	{
		none,
		to,
		from,
		both,
		remove
	}

	public class RosterIq : IQ
	{
		public RosterIq()
		{
			base.Query = new Roster();
			GenerateId();
		}

		public RosterIq(IqType type) : this()
		{
			Type = type;
		}

		public new Roster Query
		{
			get { return (Roster)SelectSingleElement(typeof(Roster)); }
		}
	}

	public class Roster : Element
	{
		public Roster()
		{
			TagName = "query";
			Namespace = Uri.IQ_ROSTER;
		}

		public RosterItem[] GetRoster()
		{
			return SelectElements<RosterItem>().ToArray();
		}

		public void AddRosterItem(RosterItem item)
		{
			AddChild(item);
		}
	}

	public class RosterItem : Element
	{
		public RosterItem()
		{
			TagName = "item";
			Namespace = Uri.IQ_ROSTER;
		}

		public RosterItem(Jid jid, string name) : this()
		{
			Jid = jid;
			Name = name;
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

		public SubscriptionType Subscription
		{
			get
			{
				object o = GetAttributeEnum("subscription", typeof(SubscriptionType));
				return (int)o < 0 ? SubscriptionType.none : (SubscriptionType)o;
			}
			set { SetAttributeEnum("subscription", value); }
		}

		public ElementList GetGroups()
		{
			return SelectElements(typeof(Group));
		}

		public void AddGroup(string groupname)
		{
			AddChild(new Group(groupname));
		}
	}

	public class Group : Element
	{
		public Group()
		{
			TagName = "group";
			Namespace = Uri.IQ_ROSTER;
		}

		public Group(string name) : this()
		{
			Name = name;
		}

		public string Name
		{
			get { return Value; }
			set { Value = value; }
		}
	}
}
