/*
 * Tracks open chat windows by contact JID and rebuilds the chats menu of the roster and of each
 * chat whenever a chat is added or removed. Event marks and contact updates refresh only the items
 * tagged with that contact, relying on the items UpdateMenus built. A click on an item brings its
 * tagged chat forward.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using agsXMPP;
using CalvaVan.WindowsMobile;

namespace CalvaVan.IM.UI
{
	/// <summary>
	/// Keeps one chat window a contact and the chats menus: the roster's lists every chat, each
	/// chat's lists the others. An item is checked while its chat has an event not yet seen.
	/// </summary>
	public class IMFormCollection
	{
		/// <summary>
		/// Keyed through JabberConnection.JidComparer, so lookups and menu matching agree on which
		/// JIDs are one contact.
		/// </summary>
		private readonly Dictionary<Jid, IMForm> m_forms = new Dictionary<Jid, IMForm>(JabberConnection.JidComparer);
		/// <summary>
		/// Used as a set: a key marks a contact with unseen events, and the values are always null.
		/// </summary>
		private readonly Dictionary<Jid, object> m_events = new Dictionary<Jid, object>(JabberConnection.JidComparer);

		public IMFormCollection(RosterForm rosterForm)
		{
			RosterForm = rosterForm;
		}

		public RosterForm RosterForm { get; private set; }

		public IMForm this[Jid contact]
		{
			get { return m_forms[contact]; }
		}

		public bool ContainsKey(Jid contact)
		{
			return m_forms.ContainsKey(contact);
		}

		public void Add(Jid contact)
		{
			// Dictionary.Add throws ArgumentException if the contact already has a chat;
			// ContainsKey lets a caller test first.
			m_forms.Add(contact, new IMForm(contact, this));
			UpdateMenus();
		}

		public void Remove(Jid contact)
		{
			m_forms.Remove(contact);
			m_events.Remove(contact);
			UpdateMenus();
		}

		public bool HasActiveForm
		{
			get
			{
				foreach (IMForm form in m_forms.Values)
				{
					if (form.IsActive)
						return true;
				}
				return false;
			}
		}

		public void AddEvent(Jid contact)
		{
			m_events[contact] = null;
			UpdateItems(contact);
		}

		public void DismissEvents(Jid contact)
		{
			m_events.Remove(contact);
			UpdateItems(contact);
		}

		/// <summary>
		/// Passes a changed presence, name or image on to the contact's chat and menu items.
		/// </summary>
		public void UpdateContact(Jid contact)
		{
			IMForm form;
			if (m_forms.TryGetValue(contact, out form))
				form.UpdateContactInfoPresence();
			UpdateItems(contact);
		}

		public void UpdateAllContactInfoPresence()
		{
			foreach (IMForm form in m_forms.Values)
				form.UpdateContactInfoPresence();
		}

		public void InitializeLanguageStrings()
		{
			foreach (IMForm form in m_forms.Values)
			{
				form.InitializeLanguageStrings();
				form.UpdateSendMenu();
				form.UpdateContactInfoPresence();
			}
		}

		public void DoAllLayout()
		{
			foreach (IMForm form in m_forms.Values)
				form.DoLayout();
		}

		private IEnumerable<MenuItem> Menus
		{
			get
			{
				yield return RosterForm.chatsMenu;
				foreach (IMForm form in m_forms.Values)
					yield return form.chatsMenu;
			}
		}

		private void UpdateMenus()
		{
			foreach (MenuItem menu in Menus)
			{
				// Each menu is cleared and refilled, so items of a removed chat disappear and
				// every item gets a fresh Click handler.
				menu.MenuItems.Clear();
				foreach (IMForm form in m_forms.Values)
				{
					// With chats A and B, the roster lists A and B, A's menu lists B and B's lists
					// A.
					if (form.chatsMenu == menu)
						continue;
					TaggedMenuItem<IMForm> item = new TaggedMenuItem<IMForm>();
					item.Tag = form;
					item.Click += new EventHandler(item_Click);
					menu.MenuItems.Add(item);
					UpdateItem(item);
				}
				// A lone chat's own menu stays empty and is disabled.
				menu.Enabled = menu.MenuItems.Count > 0;
			}
		}

		private void UpdateItems(Jid contact)
		{
			foreach (MenuItem menu in Menus)
			{
				foreach (TaggedMenuItem<IMForm> item in menu.MenuItems)
				{
					if (JabberConnection.JidComparer.Equals(item.Tag.Contact, contact))
						UpdateItem(item);
				}
			}
		}

		private void UpdateItem(TaggedMenuItem<IMForm> item)
		{
			Jid contact = item.Tag.Contact;
			JabberConnection client = RosterForm.Client;
			// Without a client the bare JID is shown; otherwise the name of the client's contact
			// entry.
			item.Text = client == null ? contact.Bare : client.Contacts[contact].Name;
			item.Checked = m_events.ContainsKey(contact);
		}

		private void item_Click(object sender, EventArgs e)
		{
			((TaggedMenuItem<IMForm>)sender).Tag.ShowAndActivate();
		}
	}
}
