// Stands in for agsXMPP (the XMPP library): roster and subscription requests.
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;

namespace agsXMPP
{
	public class RosterManager
	{
		private XmppClientConnection m_connection;

		public RosterManager(XmppClientConnection con)
		{
			m_connection = con;
		}

		/// <summary>Adds or updates the item (a roster set); a null group leaves it in none.</summary>
		public void AddRosterItem(Jid jid, string nickname, string group)
		{
			RosterItem item = new RosterItem(new Jid(jid.Bare), nickname);
			if (group != null) {
				item.AddGroup(group);
			}
			SendItem(item);
		}

		public void UpdateRosterItem(Jid jid, string nickname, string group)
		{
			AddRosterItem(jid, nickname, group);
		}

		public void RemoveRosterItem(Jid jid)
		{
			RosterItem item = new RosterItem(new Jid(jid.Bare), null);
			item.Subscription = SubscriptionType.remove;
			SendItem(item);
		}

		private void SendItem(RosterItem item)
		{
			RosterIq iq = new RosterIq(IqType.set);
			iq.Query.AddRosterItem(item);
			m_connection.Send(iq);
		}
	}

	public class PresenceManager
	{
		private XmppClientConnection m_connection;

		public PresenceManager(XmppClientConnection con)
		{
			m_connection = con;
		}

		public void Subscribe(Jid to)
		{
			Presence p = new Presence();
			p.Type = PresenceType.subscribe;
			p.To = new Jid(to.Bare);
			m_connection.Send(p);
		}
	}
}
