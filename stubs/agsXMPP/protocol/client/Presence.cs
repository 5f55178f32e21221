// Stands in for agsXMPP (the XMPP library): a presence stanza.
using agsXMPP.protocol.Base;

namespace agsXMPP.protocol.client
{
	/// <summary>
	/// Priority reads as 0 when the priority child is missing or not an integer.
	/// </summary>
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
			get
			{
				int i;
				int.TryParse(GetTag("priority"), out i);
				return i;
			}
			set { SetTag("priority", value.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
		}
	}
}
