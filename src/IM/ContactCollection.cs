using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using agsXMPP;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using agsXMPP.protocol.iq.vcard;
using CalvaVan.IM.UI;

namespace CalvaVan.IM
{
	/// <summary>
	/// The roster of a JabberConnection, keyed by bare JID. The indexer also keeps data for JIDs
	/// outside the roster (the own JID, strangers, rooms); only roster items are enumerated.
	/// </summary>
	public class ContactCollection : IEnumerable<Jid>
	{
		private readonly JabberConnection m_connection;
		private readonly Dictionary<Jid, ContactData> m_contacts = new Dictionary<Jid, ContactData>(JabberConnection.JidComparer);

		internal ContactCollection(JabberConnection connection)
		{
			m_connection = connection;
		}

		public class ContactData
		{
			private readonly Jid m_jid;
			// Available presences by resource; the empty string stands for no resource.
			internal readonly Dictionary<string, Presence> Resources = new Dictionary<string, Presence>();
			internal string RosterName;
			internal string VcardName;

			internal ContactData(Jid jid)
			{
				m_jid = new Jid(jid.Bare);
			}

			public Jid Jid
			{
				get { return m_jid; }
			}

			/// <summary>
			/// The roster name, else the vcard name, else the bare JID.
			/// </summary>
			public string Name
			{
				get { return RosterName ?? VcardName ?? m_jid.Bare; }
			}

			internal bool HasName
			{
				get { return (RosterName ?? VcardName) != null; }
			}

			/// <summary>
			/// Null outside the roster; string.Empty for a roster item without a group.
			/// </summary>
			public string Group { get; internal set; }

			public string LastResource { get; internal set; }

			/// <summary>
			/// The presence of LastResource, or null when the contact is offline.
			/// </summary>
			public Presence Presence
			{
				get
				{
					lock (Resources) {
						Presence result;
						Resources.TryGetValue(LastResource ?? string.Empty, out result);
						return result;
					}
				}
			}

			public Image Image { get; internal set; }

			/// <summary>
			/// Saves Image as "last.png" in the data folder and returns its path; null without an
			/// image.
			/// </summary>
			public string ImageFileName
			{
				get
				{
					if (Image == null) {
						return null;
					}
					string fileName = Path.Combine(Program.DataDirectory, "last.png");
					Image.Save(fileName, ImageFormat.Png);
					return fileName;
				}
			}
		}

		public ContactData this[Jid jid]
		{
			get
			{
				lock (m_contacts) {
					ContactData data;
					if (!m_contacts.TryGetValue(jid, out data)) {
						data = new ContactData(jid);
						m_contacts.Add(data.Jid, data);
					}
					return data;
				}
			}
		}

		public int Count
		{
			get { return ToArray().Length; }
		}

		public Jid[] ToArray()
		{
			List<Jid> result = new List<Jid>();
			lock (m_contacts) {
				foreach (ContactData data in m_contacts.Values) {
					if (data.Group != null) {
						result.Add(data.Jid);
					}
				}
			}
			return result.ToArray();
		}

		public IEnumerator<Jid> GetEnumerator()
		{
			return ((IEnumerable<Jid>)ToArray()).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public ICollection<string> Groups
		{
			get
			{
				List<string> result = new List<string>();
				foreach (Jid jid in ToArray()) {
					if (!result.Contains(this[jid].Group)) {
						result.Add(this[jid].Group);
					}
				}
				return result;
			}
		}

		public List<Jid> GetGroup(string group)
		{
			List<Jid> result = new List<Jid>();
			foreach (Jid jid in ToArray()) {
				if (this[jid].Group == group) {
					result.Add(jid);
				}
			}
			return result;
		}

		public bool Contains(Jid jid)
		{
			lock (m_contacts) {
				ContactData data;
				return m_contacts.TryGetValue(jid, out data) && data.Group != null;
			}
		}

		public bool HasName(Jid jid)
		{
			lock (m_contacts) {
				ContactData data;
				return m_contacts.TryGetValue(jid, out data) && data.HasName;
			}
		}

		/// <summary>
		/// Asks for the vcard of the bare JID; the answer comes back through ApplyVcard and the
		/// connection's MessageReceived. Does nothing before login.
		/// </summary>
		public void RequestVcard(Jid jid)
		{
			if (m_connection.IsLoggedIn) {
				m_connection.Send(new VcardIq(IqType.get, new Jid(jid.Bare)));
			}
		}

		/// <summary>
		/// Puts the contact on the roster and asks for its authorisation.
		/// </summary>
		public void Add(Jid jid)
		{
			ContactData data = this[jid];
			if (data.Group == null) {
				data.Group = string.Empty;
			}
			m_connection.RosterManager.AddRosterItem(jid, data.RosterName, data.Group.Length == 0 ? null : data.Group);
			m_connection.PresenceManager.Subscribe(jid);
		}

		public void Remove(Jid jid)
		{
			this[jid].Group = this[jid].RosterName = null;
			m_connection.RosterManager.RemoveRosterItem(jid);
		}

		/// <summary>
		/// An empty name drops the roster name; an empty group drops the group.
		/// </summary>
		public void Rename(Jid jid, string name, string group)
		{
			ContactData data = this[jid];
			data.RosterName = string.IsNullOrEmpty(name) ? null : name;
			data.Group = group ?? string.Empty;
			m_connection.RosterManager.UpdateRosterItem(jid, data.RosterName, data.Group.Length == 0 ? null : data.Group);
		}

		/// <summary>
		/// A full roster follows: every contact leaves the roster until its item arrives again.
		/// </summary>
		internal void BeginRoster()
		{
			lock (m_contacts) {
				foreach (ContactData data in m_contacts.Values) {
					data.Group = null;
				}
			}
		}

		internal void ApplyRosterItem(RosterItem item)
		{
			ContactData data = this[item.Jid];
			if (item.Subscription == SubscriptionType.remove) {
				data.Group = data.RosterName = null;
			} else {
				data.RosterName = string.IsNullOrEmpty(item.Name) ? null : item.Name;
				ElementList groups = item.GetGroups();
				data.Group = groups.Count > 0 ? groups[0].Value : string.Empty;
			}
		}

		internal void ApplyPresence(Presence pres)
		{
			ContactData data = this[pres.From];
			string resource = pres.From.Resource ?? string.Empty;
			lock (data.Resources) {
				if (pres.Type == PresenceType.available) {
					data.Resources[resource] = pres;
					data.LastResource = pres.From.Resource;
				} else if (pres.Type == PresenceType.unavailable) {
					data.Resources.Remove(resource);
					// Another resource still online takes over.
					foreach (string other in data.Resources.Keys) {
						data.LastResource = other.Length == 0 ? null : other;
					}
				}
			}
		}

		internal void ClearPresences()
		{
			lock (m_contacts) {
				foreach (ContactData data in m_contacts.Values) {
					lock (data.Resources) {
						data.Resources.Clear();
					}
				}
			}
		}

		/// <summary>
		/// Keeps the vcard as "&lt;bare JID&gt;.vcard.txt" in the data folder; its name and photo
		/// become the contact's.
		/// </summary>
		internal void ApplyVcard(Jid jid, Vcard vcard)
		{
			ContactData data = this[jid];
			File.WriteAllText(Path.Combine(Program.DataDirectory, data.Jid.Bare + ".vcard.txt"), vcard.ToString());
			data.VcardName = Program.NameFromVcard(vcard);
			byte[] photo = vcard.Photo == null ? null : vcard.Photo.Binval;
			if (photo != null) {
				try {
					data.Image = new Bitmap(new MemoryStream(photo));
				} catch (ArgumentException) {
					// Not an image format the platform reads.
				}
			}
		}
	}
}
