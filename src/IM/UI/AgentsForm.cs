/*
 * Lets the user browse XMPP service discovery (disco) items, starting at their own server, and act
 * on the selected entry: register or unregister with it, browse into it, run its commands, add it
 * as a contact, or query its info. A browse sends a disco#items request, and PopulateAgents fills
 * the list from the reply. For small listings it then asks each item for disco#info, and
 * OnDiscoInfoResult records the item's features and may give it a better name. Those recorded
 * features decide which menu items are enabled and what activating an entry does. Network
 * callbacks marshal themselves onto the UI thread with Invoke before they touch the list or menus.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.disco;
using agsXMPP.protocol.iq.register;
using agsXMPP.Xml.Dom;

using CalvaVan.Utility;
using CalvaVan.WindowsMobile;

namespace CalvaVan.IM.UI
{
	/// <summary>
	/// The list holds DiscoItem keys in ItemDictionary, each mapped to the text shown for it.
	/// </summary>
	public class AgentsForm : BrowseForm<DiscoItem>
	{
		private const string DiscoFeature = "http://jabber.org/protocol/disco";
		/// <summary>
		/// When a listing returns this many items or more, no per-item info queries are sent, so
		/// those items get no features until the user asks for info on one.
		/// </summary>
		private const int MAXIMUM_ITEMS_DISCOVERED = 10;

		#region Containers
		private System.ComponentModel.IContainer components;
		#endregion
        
		#region Controls
		private MainMenu mainMenu1;
		private MenuItem agentMenu;
		private MenuItem registerMenuItem;
		private MenuItem unregisterMenuItem;
		private MenuItem browseSelectedMenuItem;
		private MenuItem discoverMenuItem;
		private MenuItem commandsMenuItem;

		private MenuItem addMenuItem;
		private MenuItem backMenuItem;
		private MenuItem browseMenuItem;
		#endregion

		#region Fields
		/// <summary>
		/// Each browse pushes the address it browsed, so the top entry is the address now listed.
		/// Back uses this stack to return to earlier levels.
		/// </summary>
		private Stack<Jid> browsedItems = new Stack<Jid>();
		private RosterForm m_rosterForm;
		/// <summary>
		/// Holds one (JID, feature var) pair per feature reported by a disco#info reply. Each reply
		/// adds its pairs, and HasFeature looks things up here.
		/// </summary>
		private List<KeyValuePair<Jid, string>> features = new List<KeyValuePair<Jid, string>>();
		#endregion

		#region Disposer
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() 
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.agentMenu = new System.Windows.Forms.MenuItem();
			this.discoverMenuItem = new System.Windows.Forms.MenuItem();
			this.registerMenuItem = new System.Windows.Forms.MenuItem();
			this.unregisterMenuItem = new System.Windows.Forms.MenuItem();
			this.browseSelectedMenuItem = new System.Windows.Forms.MenuItem();
			this.commandsMenuItem = new System.Windows.Forms.MenuItem();
			this.addMenuItem = new System.Windows.Forms.MenuItem();
			this.backMenuItem = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(agentMenu);
			this.mainMenu1.MenuItems.Add(backMenuItem);
			// 
			// agentMenu
			// 
			this.agentMenu.MenuItems.Add(discoverMenuItem);
			this.agentMenu.MenuItems.Add(registerMenuItem);
			this.agentMenu.MenuItems.Add(unregisterMenuItem);
			this.agentMenu.MenuItems.Add(browseSelectedMenuItem);
			this.agentMenu.MenuItems.Add(commandsMenuItem);
			this.agentMenu.MenuItems.Add(addMenuItem);
			this.agentMenu.Text = "";
			// 
			// discoverMenuItem
			// 
			this.discoverMenuItem.Click += new EventHandler(discoverMenuItem_Click);
			// 
			// registerMenuItem
			// 
			this.registerMenuItem.Click += new EventHandler(registerMenu_Click);
			// 
			// unregisterMenuItem
			// 
			this.unregisterMenuItem.Click += new EventHandler(unregisterMenuItem_Click);
			// 
			// browseSelectedMenuItem
			// 
			this.browseSelectedMenuItem.Click += new EventHandler(browseSelectedMenuItem_Click);
			// 
			// addMenuItem
			// 
			this.addMenuItem.Click += new EventHandler(addMenuItem_Click);
			// 
			// commandsMenuItem
			// 
			this.commandsMenuItem.Click += new EventHandler(commandsMenuItem_Click);
			// 
			// backMenuItem
			// 
			this.backMenuItem.Click += new EventHandler(backMenuItem_Click);
			// 
			// AgentsForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 266);
			this.Menu = mainMenu1;
			this.Name = "AgentsForm";
			this.Text = "AgentsForm";
			this.ResumeLayout(false);
		}
		#endregion

		#region Properties
        public JabberConnection Client
        {
            // The form has no connection of its own; it always uses the roster form's current
            // connection.
            get { return m_rosterForm.Client; }
        }
		#endregion

		public AgentsForm(RosterForm rosterForm)
		{
			m_rosterForm = rosterForm;

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			InitializeComponentExtra();
			InitializeLanguageStrings();

			// The first browse lists the items of the user's own server.
			Address = Client.MyJID.Server;
			BuildMenu();
			EnableItems();
			// Posted once shown: under Mono the form has no handle before, and the browse's
			// callbacks would change the list on the network thread.
			Load += delegate { BeginInvoke(new CalvaVan.Utility.MethodInvoker(BrowseCurrent)); };
		}

		private void InitializeComponentExtra()
		{
			this.browseMenuItem = new MenuItem();
			this.browseMenuItem.Click += new EventHandler(browseMenuItem_Click);

			this.AddressGotFocus += new EventHandler(HandleFocusChanged);
			this.ListGotFocus += new EventHandler(HandleFocusChanged);
			this.SelectedItemChanged += new EventHandler(agentList_SelectedIndexChanged);
			this.ItemActivate += new EventHandler(agentList_ItemActivate);
		}

		private void InitializeLanguageStrings()
		{
			this.Text = Strings.Get("WindowTitle");
			browseMenuItem.Text =
				browseSelectedMenuItem.Text = Strings.Get("Browse");
			discoverMenuItem.Text = Strings.Get("GetInfoText");
			registerMenuItem.Text = Strings.Get("AgentRegisterText");
			unregisterMenuItem.Text = Strings.Get("AgentUnregisterText");
			addMenuItem.Text = Strings.Get("AddContactText");
			commandsMenuItem.Text = Strings.Get("Commands");
			agentMenu.Text = Strings.Get("Menu");
			backMenuItem.Text = Strings.Get("Back");
		}

		private void ClearAgentItems()
		{
			// May be called from the network thread; the call is re-run on the UI thread. If the
			// form is already disposed, the call is dropped.
			if (InvokeRequired)
			{
				try
				{
					Invoke(new CalvaVan.Utility.MethodInvoker(ClearAgentItems));
				}
				catch (ObjectDisposedException)
				{
				}
				return;
			}

			ItemDictionary.Clear();
		}

		private void AddAgentItem(string itemName, DiscoItem item)
		{
			if (InvokeRequired)
			{
				try
				{
					Invoke(new Action<string, DiscoItem>(AddAgentItem),
						itemName, item);
				}
				catch (ObjectDisposedException)
				{
				}
				return;
			}

			ItemDictionary.Add(item, itemName);
		}

		private void registerMenu_Click(object sender, EventArgs e)
		{
			if (SelectedItem == null)
				return;
			RegisterSelected();
		}

		private void unregisterMenuItem_Click(object sender, EventArgs e)
		{
			// Passes the request itself as callback state, so OnRegisterResult can read
			// RemoveAccount and tell an unregistration from a registration.
			RegisterIq reg = new RegisterIq( IqType.set, SelectedItem.Jid );
			reg.Query.RemoveAccount = true;

			Client.IqGrabber.SendIq( reg, OnRegisterResult, reg );
		}

		private void RegisterSelected()
		{
			// Registration starts with a get that fetches the service's form, and OnRegisterInfo
			// carries it on from there.
			RegisterIq reg = new RegisterIq( IqType.get, SelectedItem.Jid );
			Client.IqGrabber.SendIq( reg, OnRegisterInfo, null );
		}

		/// <summary>
		/// Callback for a disco#items request. Error replies and other query types are ignored, so
		/// a failed browse leaves the previous list in place. The list is cleared only when a valid
		/// items reply arrives.
		/// </summary>
		private void PopulateAgents( object sender, IQ iq, object data )
		{
			if( iq.Type == IqType.result )
			{
				Element e = iq.Query;
				if( e != null )
				{
					if( e is DiscoItems )
					{
						ClearAgentItems();
						DiscoItems items = (DiscoItems)e;
						agsXMPP.protocol.iq.disco.DiscoItem[] di = items.GetDiscoItems();

						foreach( agsXMPP.protocol.iq.disco.DiscoItem item in di )
						{
							if( item.Jid != null )
							{
								string name = item.Name;
								// Items without a name are shown by their bare JID.
								// OnDiscoInfoResult uses that same bare-JID text to spot which
								// entries it may rename.
								if (string.IsNullOrEmpty(name))
									name = item.Jid.Bare;
								AddAgentItem(name, item);
								// Example: a listing of 4 items sends 4 info requests; a listing
								// of 12 sends none.
								if (di.Length < MAXIMUM_ITEMS_DISCOVERED)
									Client.DiscoManager.DiscoverInformation(item.Jid, OnDiscoInfoResult, item);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Handles disco#info replies for listed items and for the Get Info command. The state
		/// object is the DiscoItem the request was made for.
		/// </summary>
		private void OnDiscoInfoResult( object sender, IQ iq, object item )
		{
			if (InvokeRequired)
			{
				try
				{
					Invoke(new IqCB(OnDiscoInfoResult), sender, iq, item);
				}
				catch (ObjectDisposedException)
				{
				}
				return;
			}

			if (iq.Type == IqType.result && iq.Query is DiscoInfo)
			{
				DiscoItem discoItem = (DiscoItem)item;
				DiscoInfo info = (DiscoInfo)iq.Query;

				DiscoIdentity[] identities = info.GetIdentities();
				// An entry is renamed only if it is still in the list and still shows its bare-JID
				// fallback, so names the service supplied are kept.
				if (identities.Length > 0 && ItemDictionary.ContainsKey(discoItem) &&
					ItemDictionary[discoItem] == discoItem.Jid.Bare)
				{
					string name = string.Empty;
					foreach (DiscoIdentity identity in identities)
					{
						name += StringsUtility.FixText(identity.Name) + " ";
					}
					// Drops the trailing space left by the loop. Example: identities "Mail" and
					// "Gateway" give "Mail Gateway ", which becomes "Mail Gateway".
					name = name.Substring(0, name.Length - 1);
					ItemDictionary[discoItem] = name;
				}

				foreach ( agsXMPP.protocol.iq.disco.DiscoFeature discoFeature in info.GetFeatures() )
				{
					features.Add(new KeyValuePair<Jid,string>(discoItem.Jid, discoFeature.Var));
				}
				// New features can change what the selected item allows, so menu states are
				// checked again.
				EnableItems();
			}
		}

		private void OnRegisterInfo( object sender, IQ iq, object data )
		{
			if (InvokeRequired)
			{
				try
				{
					Invoke(new IqCB(OnRegisterInfo), sender, iq, data);
				}
				catch (ObjectDisposedException)
				{
				}
				return;
			}

			if( iq.Type == IqType.result )
			{
				Register reg = (Register)iq.Query;
				if (reg != null)
				{
					using (XDataForm regHost = new XDataForm(reg))
					{
						// Cancel ends registration without sending anything.
						if (regHost.ShowDialog(this) == DialogResult.Cancel)
							return;
					}
				}

				// Reuses the received reply as the set request: it needs a fresh id and swapped
				// addresses, and it carries the query as the dialog left it. A reply with no query
				// is still sent back as a set.
				iq.Type = IqType.set;
				iq.GenerateId();
				iq.SwitchDirection();

				Client.IqGrabber.SendIq( iq, OnRegisterResult, iq );
			}
			else
			{
				MessageBox.Show( iq.Error.ToString(), Strings.Get("WindowTitle") );
			}
		}

		/// <summary>
		/// Result handler for both registration and unregistration, and it closes the form on
		/// success.
		/// </summary>
		private void OnRegisterResult( object sender, IQ iq, object data )
		{			
			if (InvokeRequired)
			{
				try
				{
					Invoke(new IqCB(OnRegisterResult), sender, iq, data);
				}
				catch (ObjectDisposedException)
				{
				}
				return;
			}

			if( iq.Type == IqType.result )
			{
				try
				{
					// An ArgumentException from Close is not shown to the user. It is stored with
					// the replying service's bare JID.
					Close();
				}
				catch (ArgumentException ex)
				{
					Program.ErrorReporter.Store(new ArgumentException(iq.From.Bare, ex));
				}

				IQ reg = (IQ)data;
				Register query = (Register)reg.Query;
				if (query.RemoveAccount)
				{
					// Matches are gathered first and removed in a second loop, so the contacts
					// collection is not changed while it is being enumerated.
					List<Jid> itemsToRemove = new List<Jid>();
					foreach (Jid jid in Client.Contacts)
					{
						if (jid.Bare == iq.From.Bare || jid.Server == iq.From.Bare)
						{
							itemsToRemove.Add(jid);
						}
					}

					foreach (Jid jid in itemsToRemove)
					{
						Client.Contacts.Remove(jid);
					}
				}
			}
			else
			{
				MessageBox.Show(iq.Error.ToString(), Strings.Get("WindowTitle"));
			}
		}

		private void agentList_SelectedIndexChanged(object sender, EventArgs e)
		{
			EnableItems();
		}

		/// <summary>
		/// Info, Add and the whole agent menu need only a selection. Register, Unregister, Browse
		/// and Commands also need a matching recorded feature.
		/// </summary>
		private void EnableItems()
		{
			agentMenu.Enabled = 
				discoverMenuItem.Enabled =
				addMenuItem.Enabled =
				(SelectedItem != null);

			registerMenuItem.Enabled =
				unregisterMenuItem.Enabled =
				SelectedItem != null && HasFeature(SelectedItem.Jid, "jabber:iq:register");
			browseSelectedMenuItem.Enabled =
				SelectedItem != null && HasFeature(SelectedItem.Jid, DiscoFeature,
				"http://jabber.org/protocol/disco#info", "http://jabber.org/protocol/disco#items",
				"http://jabber.org/protocol/muc");
			commandsMenuItem.Enabled =
				SelectedItem != null && HasFeature(SelectedItem.Jid, "http://jabber.org/protocol/commands");
		}

		/// <summary>
		/// True as soon as one of the given feature names is found among the pairs recorded for the
		/// selected item.
		/// </summary>
		private bool HasFeature(agsXMPP.Jid jid, params string[] featuresToSearch)
		{
			foreach (string feature in featuresToSearch)
			{
				if (features.Contains(new KeyValuePair<Jid,string>(SelectedItem.Jid, feature)))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Null until BuildMenu first runs, so the first call always builds the menu. After that
		/// the menu is rebuilt only when the focus moves between the address box and the list.
		/// </summary>
		bool? wasAddressFocused;
		private void BuildMenu()
		{
			if (wasAddressFocused.HasValue &&
				wasAddressFocused.Value == AddressFocused)
			{
				return;
			}
			wasAddressFocused = AddressFocused;

			// The menu is detached while its items are swapped, then attached again.
			this.Menu = null;
			this.mainMenu1.MenuItems.Clear();
			this.mainMenu1.MenuItems.Add(
				AddressFocused ?
				this.browseMenuItem : this.agentMenu);
			this.mainMenu1.MenuItems.Add(backMenuItem);
			this.Menu = mainMenu1;
		}

		private void HandleFocusChanged(object sender, EventArgs e)
		{
			BuildMenu();
		}

		private void browseMenuItem_Click(object sender, EventArgs e)
		{
			BrowseCurrent();
		}

		/// <summary>
		/// The address is pushed when the request is sent, whether or not a reply ever comes.
		/// </summary>
		private void BrowseCurrent()
		{
			Jid browseJid = new Jid(Address);
			Client.DiscoManager.DiscoverItems(browseJid, PopulateAgents);
			browsedItems.Push(browseJid);
		}
		/// <summary>
		/// Activation picks one action by priority: register, then browse, then commands, and
		/// otherwise a plain info query.
		/// </summary>
		private void agentList_ItemActivate(object sender, EventArgs e)
		{
			if (SelectedItem == null)
				return;

			if (HasFeature(SelectedItem.Jid, "jabber:iq:register"))
			{
				RegisterSelected();
				return;
			}

			if (HasFeature(SelectedItem.Jid, DiscoFeature,
				"http://jabber.org/protocol/disco#info", "http://jabber.org/protocol/disco#items",
				"http://jabber.org/protocol/muc"))
			{
				Address = SelectedItem.Jid.Bare;
				BrowseCurrent();
				return;
			}

			if (HasFeature(SelectedItem.Jid, "http://jabber.org/protocol/commands"))
			{
				DiscoverCommandsSelected();
				return;
			}

			DiscoverInfoSelected();
		}

		/// <summary>
		/// Example: with [server, a, b] on the stack (b on top), b is dropped and a is popped and
		/// browsed again, which pushes it back and leaves [server, a]. With only [server], the form
		/// closes.
		/// </summary>
		private void backMenuItem_Click(object sender, EventArgs e)
		{
			browsedItems.Pop();
			if (browsedItems.Count == 0)
			{
				Close();
				return;
			}
			Address = browsedItems.Pop().Bare;
			BrowseCurrent();
		}

		private void browseSelectedMenuItem_Click(object sender, EventArgs e)
		{
			if (SelectedItem == null)
				return;
			Address = SelectedItem.Jid.Bare;
			BrowseCurrent();
		}

		private void discoverMenuItem_Click(object sender, EventArgs e)
		{
			if (SelectedItem == null)
				return;
			DiscoverInfoSelected();
		}

		private void DiscoverInfoSelected()
		{
			Client.DiscoManager.DiscoverInformation(
				SelectedItem.Jid, OnDiscoInfoResult, SelectedItem);
		}

		private void addMenuItem_Click(object sender, EventArgs e)
		{
			if (SelectedItem == null)
				return;
			Client.Contacts.Add(SelectedItem.Jid);
		}

		private void commandsMenuItem_Click(object sender, EventArgs e)
		{
			DiscoverCommandsSelected();
		}

		private void DiscoverCommandsSelected()
		{
			// Command discovery is done by the roster form, which is given this form along with
			// the JID.
			m_rosterForm.DiscoverCommands(SelectedItem.Jid, this);
		}
	}
}
