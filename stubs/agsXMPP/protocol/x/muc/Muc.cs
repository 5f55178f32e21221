// Stands in for agsXMPP (the XMPP library): multi-user chat (XEP-0045).
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;

namespace agsXMPP.protocol.x.muc
{
	public enum Role
	{
		NONE = -1,
		none,
		moderator,
		participant,
		visitor
	}

	public enum Affiliation
	{
		NONE = -1,
		none,
		owner,
		admin,
		member,
		outcast
	}

	/// <summary>The x element of a join presence.</summary>
	public class Muc : Element
	{
		public Muc()
		{
			TagName = "x";
			Namespace = Uri.MUC;
		}

		public string Password
		{
			get { return GetTag("password"); }
			set { SetTag("password", value); }
		}
	}

	/// <summary>The muc#user x element of occupant presences and invitations.</summary>
	public class User : Element
	{
		public User()
		{
			TagName = "x";
			Namespace = Uri.MUC_USER;
		}

		public Item Item
		{
			get { return SelectSingleElement(typeof(Item)) as Item; }
		}

		public Status Status
		{
			get { return SelectSingleElement(typeof(Status)) as Status; }
		}

		public Status[] GetStatusCodes()
		{
			return SelectElements<Status>().ToArray();
		}
	}

	public class Item : Element
	{
		public Item()
		{
			TagName = "item";
			Namespace = Uri.MUC_USER;
		}

		public Jid Jid
		{
			get { return GetAttributeJid("jid"); }
			set { SetAttribute("jid", value); }
		}

		public string Nickname
		{
			get { return GetAttribute("nick"); }
			set { SetAttribute("nick", value); }
		}

		public Role Role
		{
			get { return (Role)GetAttributeEnum("role", typeof(Role)); }
			set { SetAttributeEnum("role", value); }
		}

		public Affiliation Affiliation
		{
			get { return (Affiliation)GetAttributeEnum("affiliation", typeof(Affiliation)); }
			set { SetAttributeEnum("affiliation", value); }
		}

		public string Reason
		{
			get { return GetTag("reason"); }
			set { SetTag("reason", value); }
		}
	}

	public class Status : Element
	{
		public Status()
		{
			TagName = "status";
			Namespace = Uri.MUC_USER;
		}

		public int Code
		{
			get { return GetAttributeInt("code"); }
			set { SetAttribute("code", value); }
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

		public void JoinRoom(Jid room, string nickname)
		{
			JoinRoom(room, nickname, null);
		}

		public void JoinRoom(Jid room, string nickname, string password)
		{
			Presence p = new Presence(m_connection.Show, m_connection.Status, m_connection.Priority);
			p.To = new Jid(room.User, room.Server, nickname);
			Muc x = new Muc();
			x.Password = password;
			p.AddChild(x);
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
			SendAdmin(room, "jid", new Jid(user.Bare).ToString(), "affiliation", "outcast", reason);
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
