// Stands in for agsXMPP (the XMPP library): multi-user chat (XEP-0045).
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;

namespace agsXMPP.protocol.x.muc
{
	/// <summary>The x element of a join presence.</summary>
	public class Muc : Element
	{
		public Muc()
		{
			TagName = "x";
			Namespace = Uri.MUC;
		}
	}

	/// <summary>Joins and leaves rooms, invites, and sends the moderator's muc#admin requests.</summary>
	public class MucManager
	{
		private XmppClientConnection m_connection;

		public MucManager(XmppClientConnection con)
		{
			m_connection = con;
		}

		/// <summary>Enters the room with the connection's Show, Status and Priority.</summary>
		public void JoinRoom(Jid room, string nickname)
		{
			Presence p = new Presence(m_connection.Show, m_connection.Status, m_connection.Priority);
			p.To = new Jid(room.User, room.Server, nickname);
			p.AddChild(new Muc());
			m_connection.Send(p);
		}

		public void LeaveRoom(Jid room, string nickname)
		{
			Presence p = new Presence();
			p.To = new Jid(room.User, room.Server, nickname);
			p.Type = PresenceType.unavailable;
			m_connection.Send(p);
		}

		public void Invite(Jid to, Jid room)
		{
			Invite(to, room, null);
		}

		/// <summary>A mediated invitation through the room.</summary>
		public void Invite(Jid to, Jid room, string reason)
		{
			Message msg = new Message(new Jid(room.Bare));
			Element x = new Element("x", null, Uri.MUC_USER);
			Element invite = new Element("invite");
			invite.SetAttribute("to", to);
			invite.SetTag("reason", reason);
			x.AddChild(invite);
			msg.AddChild(x);
			m_connection.Send(msg);
		}

		public void KickOccupant(Jid room, string nickname)
		{
			KickOccupant(room, nickname, null);
		}

		public void KickOccupant(Jid room, string nickname, string reason)
		{
			SendAdmin(room, "nick", nickname, "role", "none", reason);
		}

		public void BanUser(Jid room, Jid user)
		{
			BanUser(room, user, null);
		}

		public void BanUser(Jid room, Jid user, string reason)
		{
			SendAdmin(room, "jid", user.Bare, "affiliation", "outcast", reason);
		}

		public void GrantVoice(Jid room, string nickname, string reason)
		{
			SendAdmin(room, "nick", nickname, "role", "participant", reason);
		}

		public void RevokeVoice(Jid room, string nickname, string reason)
		{
			SendAdmin(room, "nick", nickname, "role", "visitor", reason);
		}

		private void SendAdmin(Jid room, string key, string who, string attribute, string value, string reason)
		{
			IQ iq = new IQ(IqType.set, null, new Jid(room.Bare));
			iq.GenerateId();
			Element query = new Element("query", null, Uri.MUC_ADMIN);
			Element item = new Element("item");
			item.SetAttribute(key, who);
			item.SetAttribute(attribute, value);
			item.SetTag("reason", reason);
			query.AddChild(item);
			iq.AddChild(query);
			m_connection.Send(iq);
		}
	}
}
