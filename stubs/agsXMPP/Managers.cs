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

		public void AddRosterItem(Jid jid)
		{
			AddRosterItem(jid, null, new string[0]);
		}

		public void AddRosterItem(Jid jid, string nickname)
		{
			AddRosterItem(jid, nickname, new string[0]);
		}

		public void AddRosterItem(Jid jid, string nickname, string group)
		{
			AddRosterItem(jid, nickname, group == null ? new string[0] : new string[] { group });
		}

		/// <summary>Adds or updates the item (a roster set).</summary>
		public void AddRosterItem(Jid jid, string nickname, string[] groups)
		{
			RosterItem item = new RosterItem(new Jid(jid.Bare), nickname);
			foreach (string g in groups) {
				item.AddGroup(g);
			}
			SendItem(item);
		}

		public void UpdateRosterItem(Jid jid, string nickname)
		{
			AddRosterItem(jid, nickname);
		}

		public void UpdateRosterItem(Jid jid, string nickname, string group)
		{
			AddRosterItem(jid, nickname, group);
		}

		public void UpdateRosterItem(Jid jid, string nickname, string[] groups)
		{
			AddRosterItem(jid, nickname, groups);
		}

		public void RemoveRosterItem(Jid jid)
		{
			RosterItem item = new RosterItem(new Jid(jid.Bare));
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
			Send(to, PresenceType.subscribe);
		}

		public void Unsubscribe(Jid to)
		{
			Send(to, PresenceType.unsubscribe);
		}

		public void ApproveSubscriptionRequest(Jid to)
		{
			Send(to, PresenceType.subscribed);
		}

		public void RefuseSubscriptionRequest(Jid to)
		{
			Send(to, PresenceType.unsubscribed);
		}

		private void Send(Jid to, PresenceType type)
		{
			Presence p = new Presence();
			p.Type = type;
			p.To = new Jid(to.Bare);
			m_connection.Send(p);
		}
	}
}
