using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using agsXMPP;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.Base;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.disco;
using agsXMPP.protocol.iq.register;
using CalvaVan.IM;
using Message = agsXMPP.protocol.client.Message;
using CalvaVan.IM.UI;
using CalvaVan.WindowsMobile;
using Xunit;

namespace CalvaVan.Tests
{
	/// <summary>
	/// Conferences, agents, commands, transports, the password, keep-alive and the XML log,
	/// against the local prosody, with fresh in-band registered accounts.
	/// </summary>
	public class ServerTests : IDisposable
	{
		/// <summary>
		/// Every connection made by Peer, so that Dispose can close them all.
		/// </summary>
		private readonly List<JabberConnection> m_peers = new List<JabberConnection>();
		/// <summary>
		/// The peers' MessageReceived handlers add to this list while the test thread polls and
		/// clears it, so every access takes the lock.
		/// </summary>
		private readonly List<XmppPacket> m_got = new List<XmppPacket>();
		/// <summary>
		/// Set by Online and reset to null by Dispose, which makes a second Dispose call skip the
		/// roster teardown.
		/// </summary>
		private RosterForm m_form;

		/// <summary>
		/// Starts the program's roster window as a fresh registered user (or as an existing one)
		/// and goes online from the Connect key.
		/// </summary>
		private JabberConnection Online(string user = null, Action setup = null)
		{
			// Program is reinitialised in a new data folder first, so each test's account values
			// start from defaults.
			Sandbox.InitProgram();
			// Without a user name a fresh one is made and RegisterThis becomes true, so it is
			// registered in band. A given name such as "admin" must already exist with the
			// password "secret".
			Program.Account.JidString = (user ?? Sandbox.NewUser()) + "@localhost";
			Program.Account.Password = "secret";
			Program.Account.RegisterThis = user == null;
			Program.Account.ConnectServer = "127.0.0.1";
			Program.Account.Resource = Sandbox.NewUser();
			Program.Settings.ShowOffline = true;
			Program.Settings.RestoreStatus = false;
			// The setup action runs after the defaults and before the form is made, so it can
			// override them, as the XML log test does.
			if (setup != null)
				setup();
			m_form = new RosterForm();
			m_form.Show();
			// This is the private handler the Connect key runs, called by reflection.
			Sandbox.Call(m_form, "connectCancelSetupMenu_Click", m_form, EventArgs.Empty);
			Assert.True(Ui.WaitFor(() => m_form.Client.IsConnected), "not online");
			return m_form.Client;
		}

		/// <summary>A second fresh user; what it receives is kept in m_got.</summary>
		private JabberConnection Peer()
		{
			JabberConnection peer = new JabberConnection();
			peer.Username = Sandbox.NewUser();
			peer.Server = "localhost";
			peer.ConnectServer = "127.0.0.1";
			peer.Port = 5222;
			peer.Password = "secret";
			peer.Resource = "peer";
			peer.RegisterAccount = true;
			// The handler is attached before the peer goes online, so messages that arrive right
			// after login are still kept.
			peer.MessageReceived += (sender, e) => {
				lock (m_got)
					m_got.Add(e.Message);
			};
			m_peers.Add(peer);
			peer.Presence = new Presence(ShowType.NONE, null);
			// The status and byte counts in the failure message distinguish a refused login from a
			// server that never answered.
			Assert.True(Ui.WaitFor(() => peer.IsConnected), "peer not online " + peer.ConnectionStatus + " " + peer.BytesSent + " " + peer.BytesReceived);
			return peer;
		}

		/// <summary>Waits until the peer has received a stanza with all the given texts.</summary>
		private void PeerGot(params string[] texts)
		{
			// All texts must appear in a single stanza. For example, PeerGot("hello room",
			// "groupchat", "/boss") matches only a message whose XML holds all three.
			Assert.True(Ui.WaitFor(() => {
				lock (m_got)
					return m_got.Exists(p => Array.TrueForAll(texts, t => p.ToString().Contains(t)));
			}, 10), "peer did not get " + string.Join(" ", texts));
			// Clearing after each match means an earlier stanza cannot satisfy a later check.
			lock (m_got)
				m_got.Clear();
		}

		private static IQ Ask(JabberConnection client, IQ iq)
		{
			IQ reply = null;
			client.IqGrabber.SendIq(iq, (sender, r, data) => reply = r, null);
			// The reply may be a result or an error, so callers check its Type.
			Assert.True(Ui.WaitFor(() => reply != null, 10));
			return reply;
		}

		private static Element Field(string var, string value)
		{
			Element field = new Element("field");
			field.SetAttribute("var", var);
			field.AddChild(new Element("value", value));
			return field;
		}

		/// <summary>
		/// The owner's configuration makes a room public, so that the service lists it among its items.
		/// </summary>
		private static void Publish(JabberConnection client, Jid room)
		{
			// The submit form is sent to the room itself and carries the roomconfig FORM_TYPE with
			// publicroom set to 1.
			IQ iq = new IQ(IqType.set, null, room);
			Element query = new Element("query", null, "http://jabber.org/protocol/muc#owner");
			Element x = new Element("x", null, "jabber:x:data");
			x.SetAttribute("type", "submit");
			x.AddChild(Field("FORM_TYPE", "http://jabber.org/protocol/muc#roomconfig"));
			x.AddChild(Field("muc#roomconfig_publicroom", "1"));
			query.AddChild(x);
			iq.AddChild(query);
			Assert.Equal(IqType.result, Ask(client, iq).Type);
		}

		private void SelectInRoster(Jid contact)
		{
			// The selection is retried on every poll because the row exists only after the roster
			// push for the new item has been handled.
			Assert.True(Ui.WaitFor(() => {
				m_form.SelectedRosterItem = contact;
				return m_form.SelectedContact != null;
			}), "no roster row " + contact);
		}

		/// <summary>Clicks a form's menu item (by field name) once it is enabled.</summary>
		private static void Click(Form form, string field)
		{
			MenuItem item = Sandbox.Get<MenuItem>(form, field);
			// Items enable only when the window's state allows, for example after a selection, so
			// the click waits up to 10 seconds.
			Assert.True(Ui.WaitFor(() => item.Enabled, 10), field + " not enabled");
			item.PerformClick();
		}

		/// <summary>Types values into a data form's text boxes, in order, and presses OK.</summary>
		private static void Fill(Form form, params string[] values)
		{
			int i = 0;
			// Text boxes are filled in control order. Values beyond the box count are ignored, and
			// boxes beyond the values keep their text.
			foreach (Control control in form.Controls) {
				if (control is TextBox && i < values.Length)
					control.Text = values[i++];
			}
			Ui.Ok(form);
		}

		[Fact]
		public void ConferenceModeJoinChatSubjectCommandsAndLeave()
		{
			JabberConnection client = Online();
			JabberConnection peer = Peer();
			Jid room = new Jid(Sandbox.NewUser() + "@conference.localhost");
			// The room becomes a roster item so it can be selected and switched to conference
			// mode.
			client.RosterManager.AddRosterItem(room, null, null);
			SelectInRoster(room);
			Click(m_form, "conferenceModeMenuItem");
			Assert.True(Program.Account.IsConference(room));

			// Opening the room's chat asks for the nickname and joins.
			using (Dialogs dialogs = new Dialogs().Then<InputBoxForm>(f => {
				f.Value = "boss";
				Ui.Ok(f);
			})) {
				Sandbox.Call(m_form, "roster_ItemActivate", m_form, EventArgs.Empty);
				Assert.Equal(0, dialogs.Pending);
			}
			IMForm chat = m_form.IMForms[room];
			// LastResource follows the newest nickname presence from the room, which shows who
			// joined or left.
			Assert.True(Ui.WaitFor(() => client.Contacts[room].LastResource == "boss"), "not joined");
			// A room made by the join opens to others at once.
			peer.MucManager.JoinRoom(room, "guest");
			Assert.True(Ui.WaitFor(() => client.Contacts[room].LastResource == "guest"), "guest not seen");

			Assert.True(chat.SendMessage("hello room"));
			PeerGot("hello room", "groupchat", "/boss");
			peer.Send(new Message(room, null, MessageType.groupchat, "hi boss"));
			Assert.True(Ui.WaitFor(() => Sandbox.Get<string>(chat, "HistoryText").Contains("guest") && Sandbox.Get<string>(chat, "HistoryText").Contains("hi boss")));
			// A groupchat message with a subject and no body changes the room's subject, which the
			// chat window shows in its title.
			Message subject = new Message(room, null, MessageType.groupchat, null);
			subject.Subject = "Plans";
			client.Send(subject);
			Assert.True(Ui.WaitFor(() => chat.Text.Contains("Plans"), 10), "subject not shown: " + chat.Text);

			chat.SendMessage("/invite " + peer.MyJID.Bare + " come in");
			PeerGot("invite", "come in");
			chat.SendMessage("/unvoice guest");
			PeerGot("role=\"visitor\"");
			chat.SendMessage("/voice guest");
			PeerGot("role=\"participant\"");
			// A command without its nickname goes out as text.
			chat.SendMessage("/kick");
			PeerGot("<body>/kick</body>");
			// Everything after the nickname becomes the reason. Status 307 marks the kick, after
			// which LastResource falls back to boss.
			chat.SendMessage("/kick guest  out now");
			PeerGot("307", "out now");
			Assert.True(Ui.WaitFor(() => client.Contacts[room].LastResource == "boss"));
			// The guest rejoins so that the ban has an occupant to remove.
			peer.MucManager.JoinRoom(room, "guest");
			Assert.True(Ui.WaitFor(() => client.Contacts[room].LastResource == "guest"));
			chat.SendMessage("/ban " + peer.MyJID.Bare + " spam");
			PeerGot("301", "outcast");

			// Closing the chat leaves the room.
			chat.Close();
			Assert.True(Ui.WaitFor(() => client.Contacts[room].Presence == null), "still in the room");
		}

		private AgentsForm OpenAgents(Jid room)
		{
			AgentsForm agents = new AgentsForm(m_form);
			// The first browse waits for the window, so no answer changes the list before it has one.
			System.Threading.Thread.Sleep(500);
			Assert.Equal(0, agents.ItemDictionary.Count);
			agents.Show();
			DiscoItem service = null;
			Assert.True(Ui.WaitFor(() => (service = Item(agents, "conference.localhost")) != null), "no MUC service");
			// The service's identity names it in place of its address.
			Assert.True(Ui.WaitFor(() => agents.ItemDictionary[service] != "conference.localhost"));
			agents.SelectedItem = service;
			Click(agents, "browseSelectedMenuItem");
			DiscoItem item = null;
			Assert.True(Ui.WaitFor(() => (item = Item(agents, room.Bare)) != null), "no room");
			agents.SelectedItem = item;
			Click(agents, "discoverMenuItem");
			return agents;
		}

		private static DiscoItem Item(AgentsForm agents, string jid)
		{
			// Returns the first entry with that bare JID, or null while it has not arrived.
			foreach (DiscoItem item in agents.ItemDictionary.Keys) {
				if (item.Jid.Bare == jid)
					return item;
			}
			return null;
		}

		private static string Registration(JabberConnection client, Jid room)
		{
			return Ask(client, new RegisterIq(IqType.get, room)).ToString();
		}

		[Fact]
		public void AgentsBrowseInfoAddRegisterAndUnregister()
		{
			JabberConnection client = Online();
			Jid room = new Jid(Sandbox.NewUser() + "@conference.localhost");
			// Joining creates the room. Publish then makes it public so that it appears among the
			// service's items.
			client.MucManager.JoinRoom(room, "me");
			Publish(client, room);

			AgentsForm agents = OpenAgents(room);
			Click(agents, "addMenuItem");
			Assert.True(Ui.WaitFor(() => client.Contacts.Contains(room)), "room not added");
			// The first registration form is cancelled and the second is filled with "regnick".
			// Pending 1 after the first click shows only the cancel was used.
			using (Dialogs dialogs = new Dialogs().Then<XDataForm>(Ui.Cancel).Then<XDataForm>(f => Fill(f, "regnick"))) {
				// Cancelling the form registers nothing and keeps the window.
				Click(agents, "registerMenuItem");
				Assert.True(Ui.WaitFor(() => dialogs.Pending == 1));
				Assert.False(agents.IsDisposed);
				Click(agents, "registerMenuItem");
				Assert.True(Ui.WaitFor(() => agents.IsDisposed), "not closed after registering");
			}
			Assert.Contains("regnick", Registration(client, room));

			// Unregistering drops the room from the roster.
			agents = OpenAgents(room);
			Click(agents, "unregisterMenuItem");
			Assert.True(Ui.WaitFor(() => agents.IsDisposed && !client.Contacts.Contains(room)), "not unregistered");
			Assert.DoesNotContain("regnick", Registration(client, room));
		}

		[Fact]
		public void CommandsListExecuteFillFormAndNote()
		{
			// The peer only supplies a JID to change a password for. "admin" is not registered
			// here and is expected to exist with the right to run the command.
			string peerJid = Peer().MyJID.Bare;
			JabberConnection client = Online("admin");
			const string node = "http://jabber.org/protocol/admin#change-user-password";
			// The answers run in order: pick the node from the command list, fill in the JID and
			// new password, then dismiss the result box and, later, the no-commands box.
			using (Dialogs dialogs = new Dialogs()
				.Then<BrowseForm<string>>(list => {
					Assert.Equal("Change User Password", list.ItemDictionary[node]);
					list.SelectedItem = node;
					Ui.Ok(list);
				})
				.Then<XDataForm>(f => Fill(f, peerJid, "changed"))
				.ThenMessageBox(DialogResult.OK)
				.ThenMessageBox(DialogResult.OK)) {
				m_form.DiscoverCommands(new Jid("localhost"), m_form);
				Assert.True(Ui.WaitFor(() => dialogs.Pending == 1), "command not run");
				Assert.Contains("Password successfully changed", dialogs.MessageBoxTexts[0]);

				// A contact without commands.
				m_form.DiscoverCommands(new Jid(peerJid), m_form);
				Assert.True(Ui.WaitFor(() => dialogs.Pending == 0));
				Assert.Contains(Strings.Get("CommandsNotSupported"), dialogs.MessageBoxTexts[1]);
			}
		}

		[Fact]
		public void TransportLogOnOffKeepAliveAndXmlLog()
		{
			// The log is deleted first so that every match below comes from this run alone.
			string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "nhim log.xml");
			File.Delete(log);
			try {
				JabberConnection client = Online(null, () => {
					Program.Settings.SaveXmlLog = true;
					Program.Account.KeepAliveInterval = 1;
				});
				Assert.Equal(log, client.XmlLogFileName);
				Assert.Contains("jabber:iq:roster", File.ReadAllText(log));

				Jid transport = new Jid("proxy.localhost");
				client.RosterManager.AddRosterItem(transport, null, null);
				SelectInRoster(transport);
				// The dot matches either quote character around the attribute value.
				const string toTransport = "<presence[^>]*to=.proxy.localhost";
				Click(m_form, "transportLogOnMenuItem");
				Assert.Matches(toTransport, File.ReadAllText(log));
				Assert.DoesNotMatch("unavailable[^>]*proxy|proxy[^>]*unavailable", File.ReadAllText(log));
				Click(m_form, "transportLogOffMenuItem");
				// Either order of the to and type attributes is accepted.
				Assert.Matches(toTransport + "[^>]*type=.unavailable|type=.unavailable[^>]*to=.proxy.localhost", File.ReadAllText(log));

				// Idle, the connection sends whitespace each second.
				long sent = client.BytesSent;
				Assert.True(Ui.WaitFor(() => client.BytesSent >= sent + 2, 5), "no keep-alive");
				// A "sent" line ending in --> followed by a line holding one space is the logged
				// whitespace keep-alive.
				Assert.Matches("sent [^\n]*-->\r?\n \r?\n", File.ReadAllText(log));
			} finally {
				// Disposing here closes the connection before the log is deleted. The later call
				// by xUnit finds m_form null and no peers.
				Dispose();
				File.Delete(log);
			}
		}

		[Fact]
		public void ChangePasswordReportsSuccessAndFailure()
		{
			Online();
			using (Dialogs dialogs = new Dialogs()
				.Then<InputBoxForm>(f => {
					f.Value = "newsecret";
					Ui.Ok(f);
				})
				.ThenMessageBox(DialogResult.OK)
				.Then<InputBoxForm>(f => {
					f.Value = "other";
					Ui.Ok(f);
				})
				.ThenMessageBox(DialogResult.OK)) {
				Click(m_form, "changePasswordMenuItem");
				// Pending 2 means the password prompt and the result box have both been answered.
				Assert.True(Ui.WaitFor(() => dialogs.Pending == 2), "no answer");
				Assert.Contains(Strings.Get("PasswordChangeSuccess"), dialogs.MessageBoxTexts[0]);
				Assert.Equal("newsecret", Program.Account.Password);
				// A request the server refuses: another account's name.
				m_form.Client.Username = Sandbox.NewUser();
				Click(m_form, "changePasswordMenuItem");
				Assert.True(Ui.WaitFor(() => dialogs.Pending == 0), "no answer");
				Assert.Contains(Strings.Get("PasswordChangeFailure"), dialogs.MessageBoxTexts[1]);
				Assert.Equal("newsecret", Program.Account.Password);
			}
		}

		public void Dispose()
		{
			// The forms are copied into a list because disposing them changes
			// Application.OpenForms. m_form is skipped so that it can leave through its Exit item.
			foreach (Form form in new List<Form>(Ui.OpenForms())) {
				if (form != m_form)
					form.Dispose();
			}
			if (m_form != null) {
				JabberConnection client = m_form.Client;
				Sandbox.Click(m_form, Strings.Get("Exit"));
				m_form.Dispose();
				// The connection is read before the form is disposed and is closed last.
				client.Dispose();
				m_form = null;
			}
			foreach (JabberConnection peer in m_peers)
				peer.Dispose();
			m_peers.Clear();
		}

	}
}
