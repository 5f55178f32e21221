using agsXMPP.protocol.client;
using CalvaVan.Serialization;

namespace CalvaVan.IM.UI
{
	/// <summary>
	/// A presence offered in the presence box of the roster; no show type means offline. The
	/// custom ones, entered by the user, are saved with the account.
	/// </summary>
	public class PresenceListItem
	{
		/// <summary>
		/// Creates a custom item, as the saved ones are.
		/// </summary>
		public PresenceListItem()
		{
			Custom = true;
		}

		public PresenceListItem(Presence presence, bool custom)
		{
			if (presence != null)
			{
				Show = presence.Show;
				Status = presence.Status;
			}
			Custom = custom;
		}

		[SimpleSerializer.Saved]
		public ShowType? Show { get; set; }

		[SimpleSerializer.Saved]
		public string Status { get; set; }

		public bool Custom { get; private set; }

		/// <summary>
		/// Gets a new presence with this show type and status, or null for offline.
		/// </summary>
		public Presence Presence
		{
			get { return Show.HasValue ? new Presence(Show.Value, Status) : null; }
		}

		/// <summary>
		/// The show type is named as the dialogs name ShowType members, followed by the status.
		/// </summary>
		public override string ToString()
		{
			string key = Show.HasValue ? Show.Value.ToString() : "ShowType.null";
			string text = Strings.Get(key) ?? key;
			return string.IsNullOrEmpty(Status) ? text : text + " - " + Status;
		}
	}
}
