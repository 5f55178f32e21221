// Stands in for agsXMPP (the XMPP library): a presence stanza.
using agsXMPP.protocol.Base;
using agsXMPP.protocol.x.muc;

namespace agsXMPP.protocol.client
{
	public class Presence : Stanza
	{
		public Presence()
		{
			TagName = "presence";
			Namespace = Uri.CLIENT;
		}

		public Presence(ShowType show, string status) : this()
		{
			Show = show;
			Status = status;
		}

		public Presence(ShowType show, string status, int priority) : this(show, status)
		{
			Priority = priority;
		}

		public PresenceType Type
		{
			get { return (PresenceType)GetAttributeEnum("type", typeof(PresenceType)); }
			set { SetAttributeEnum("type", value); }
		}

		/// <summary>The show child; NONE (no child) is plain online.</summary>
		public ShowType Show
		{
			get { return (ShowType)ParseEnum(GetTag("show"), typeof(ShowType)); }
			set { SetTag("show", EnumToString(value)); }
		}

		public string Status
		{
			get { return GetTag("status"); }
			set { SetTag("status", value); }
		}

		public int Priority
		{
			get { return GetTagInt("priority"); }
			set { SetTag("priority", value.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
		}

		/// <summary>The muc#user child of a room occupant's presence, or null.</summary>
		public User MucUser
		{
			get { return SelectSingleElement(typeof(User)) as User; }
		}
	}
}
