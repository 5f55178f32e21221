/*
 * Runs the roster and chat windows of the program against a live XMPP server on localhost. Start
 * initialises the program for a fresh account and shows the roster, and GoOnline connects it
 * through the Connect menu item. Each contact is a Peer: a second JabberConnection that keeps
 * every packet it receives and answers subscription and receipt requests by itself. Tests drive
 * the UI by clicking menu items found by their text, selecting roster rows and calling private
 * handlers by name. They then poll with Ui.WaitFor for rows, chat text or packets the peer got.
 * Dispose closes the program's connection, every peer and every open form, so peers are made
 * through NewPeer to be cleaned up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using agsXMPP;
using agsXMPP.protocol.Base;
using agsXMPP.protocol.client;
using agsXMPP.protocol.extensions.chatstates;
using agsXMPP.protocol.extensions.msgreceipts;
using agsXMPP.protocol.iq.roster;
using agsXMPP.protocol.iq.vcard;
using CalvaVan.IM;
using CalvaVan.IM.UI;
using CalvaVan.WindowsMobile;
using Xunit;
using Message = agsXMPP.protocol.client.Message;

namespace CalvaVan.Tests
{
	/// <summary>
	/// The roster and its chats against the local prosody, as a fresh account registered in band;
	/// the contacts are other fresh accounts on connections of their own (Peer).
	/// </summary>
	public class OnlineTests : IDisposable
	{
		/// <summary>
		/// Every peer made by NewPeer, so that Dispose can close its connection after the test.
		/// </summary>
		private readonly List<Peer> m_peers = new List<Peer>();
		/// <summary>
		/// Set by Start; Dispose checks it for null, since a test may never call Start.
		/// </summary>
		private RosterForm m_form;

		/// <summary>
		/// xUnit makes a new instance for each test and calls this after it. ToList copies the open
		/// forms first, because disposing a form changes Application.OpenForms while the loop walks
		/// it.
		/// </summary>
		public void Dispose()
		{
			if (m_form != null && m_form.Client != null)
				m_form.Client.Dispose();
			foreach (Peer peer in m_peers)
				peer.Client.Dispose();
			foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
				form.Dispose();
		}

		/// <summary>
		/// Another account, online on its own connection; it keeps what it receives, answers
		/// receipt requests and, when approve is set, authorisation requests.
		/// </summary>
		private sealed class Peer
		{
			/// <summary>
			/// A connection of its own, separate from the program's, so the test sees exactly what
			/// the program sends to this account.
			/// </summary>
			public readonly JabberConnection Client = new JabberConnection();
			/// <summary>
			/// Filled by the MessageReceived handler and read by WaitFor, both under a lock on the
			/// list.
			/// </summary>
			private readonly List<XmppPacket> m_got = new List<XmppPacket>();

			/// <summary>
			/// A null user gives a new account name. Passing the program's own user name makes this
			/// peer register that account, so the program then logs into an existing one. The
			/// handler is attached before Presence is set, which the wait below shows brings the
			/// connection up.
			/// </summary>
			public Peer(bool approve, ShowType show, string status, string user)
			{
				Client.Username = user ?? Sandbox.NewUser();
				Client.Server = "localhost";
				Client.Password = "secret";
				Client.RegisterAccount = true;
				// Every packet is kept, presences and messages alike; the casts below pick out the
				// two kinds.
				Client.MessageReceived += delegate(object sender, MessageEventArgs e) {
					lock (m_got)
						m_got.Add(e.Message);
					Presence p = e.Message as Presence;
					Message m = e.Message as Message;
					// With approve set, any subscribe request is accepted by a subscribed presence
					// to the sender's bare JID. A peer made with approve false leaves the answer
					// to the test.
					if (approve && p != null && p.Type == PresenceType.subscribe)
						Send(IMForm.CreatePresence(null, new Jid(p.From.Bare), PresenceType.subscribed));
					// A message that asks for a receipt (a Request child) is answered with
					// Received, carrying the same Id back to its sender.
					if (m != null && m.HasTag(typeof(Request))) {
						Message ack = new Message(m.From);
						ack.Id = m.Id;
						ack.AddChild(new Received());
						Send(ack);
					}
				};
				Client.Presence = new Presence(show, status);
				Assert.True(Ui.WaitFor(() => Client.IsConnected), "peer offline");
			}

			public Jid Jid
			{
				// A bare JID rebuilt from the user name; the server is localhost for every account
				// in these tests.
				get { return new Jid(Client.Username + "@localhost"); }
			}

			public void Send(XmppPacket packet)
			{
				Client.Send(packet);
			}

			/// <summary>
			/// Sends a chat message to the program's account. A null body gives a message that
			/// carries only the chat state, and only messages with a body ask for a receipt.
			/// </summary>
			public void Say(string body, Chatstate state = Chatstate.None)
			{
				Message m = new Message(Program.Account.Jid, null, MessageType.chat, body);
				m.Chatstate = state;
				if (body != null)
					m.AddChild(new Request());
				Send(m);
			}

			/// <summary>
			/// Fails the test when no kept packet matches within the wait; text names what was
			/// missing in the failure message.
			/// </summary>
			public void WaitFor(Func<XmppPacket, bool> what, string text)
			{
				Assert.True(Ui.WaitFor(() => {
					lock (m_got)
						return m_got.Any(what);
				}, 10), "peer got no " + text);
			}

			public void WaitFor(PresenceType type)
			{
				// Only presences of this type from the program's account match. The comparison
				// uses the bare JID, so any resource of that account counts.
				WaitFor(p => p is Presence && ((Presence)p).Type == type && p.From.Bare == Program.Account.Jid.Bare, type.ToString());
			}
		}

		/// <summary>Made after Start: it keeps vcards in the program's data folder.</summary>
		private Peer NewPeer(bool approve = true, ShowType show = ShowType.NONE, string status = null, string user = null)
		{
			Peer peer = new Peer(approve, show, status, user);
			// Kept in the list before any later step can fail, so Dispose still closes its
			// connection.
			m_peers.Add(peer);
			return peer;
		}

		/// <summary>
		/// Program.Init'ed settings for a fresh account, registered on first login when register is
		/// set, and the roster shown, offline.
		/// </summary>
		private RosterForm Start(bool register = true, string password = "secret")
		{
			// Sandbox.InitProgram runs before any account or setting is written. The fresh account
			// name keeps each test's roster to itself.
			Sandbox.InitProgram();
			Program.Account.JidString = Sandbox.NewUser() + "@localhost";
			Program.Account.Password = password;
			Program.Account.RegisterThis = register;
			// Mail notification, proxy discovery, status restore and the usage and error reports
			// are all turned off, which leaves those features out of these tests.
			Program.Account.NewMailNotification = Program.Account.AutoDiscoverProxy = false;
			Program.Settings.RestoreStatus = Program.Settings.SendUsageData = Program.Settings.SendErrorReports = false;
			Program.Settings.LaunchCount = 1;
			m_form = new RosterForm();
			m_form.Show();
			return m_form;
		}

		private void GoOnline()
		{
			Click(m_form, S("Connect"));
			// Online needs both the connection and the first menu item switched from Connect (or
			// Cancel while connecting) to the chats menu, so the wait checks the two together.
			Assert.True(Ui.WaitFor(() => m_form.Client.IsConnected && m_form.Menu.MenuItems[0] == m_form.chatsMenu), "not online");
		}

		private static string S(string key)
		{
			return Strings.Get(key);
		}

		/// <summary>Clicks an enabled menu item of the form's menu, found by its text.</summary>
		private static void Click(Form form, string text)
		{
			MenuItem item = Sandbox.FindMenuItem(form.Menu.MenuItems, text);
			// A missing or disabled item fails the test here, with the text in the message.
			Assert.True(item != null && item.Enabled, "no enabled menu item " + text);
			item.PerformClick();
		}

		private string Rows()
		{
			// The roster's row texts joined by |, for example Alpha|Bravo - here|Charlie, which is
			// the form the expected rows take; an empty roster gives an empty string.
			return string.Join("|", Sandbox.Get<ListView>(m_form, "roster").Items.Cast<ListViewItem>().Select(i => i.Text));
		}

		/// <summary>
		/// Selects the row of a group, or of a contact by bare JID: rows made from presences
		/// carry the full JID.
		/// </summary>
		private void Select(object row)
		{
			// A group row is found by Equals on its tag, a string such as G2. A contact row is
			// found by bare JID, so Select(bob.Jid) finds the row whether its tag holds his bare
			// or his full JID. First throws when no row matches.
			m_form.SelectedRosterItem = Sandbox.Get<ListView>(m_form, "roster").Items.Cast<ListViewItem>().Select(i => i.Tag)
				.First(t => row.Equals(t) || row is Jid && t is Jid && ((Jid)t).Bare == ((Jid)row).Bare);
		}

		private void WaitForRows(string rows)
		{
			// The wait's result is ignored; the Assert.Equal after it reports the expected and
			// actual rows when they differ, which the wait alone would not.
			Ui.WaitFor(() => Rows() == rows, 10);
			Assert.Equal(rows, Rows());
		}

		private IMForm WaitForChat(Jid contact, string text)
		{
			return Ui.WaitForChat(m_form, contact, text);
		}

		/// <summary>
		/// Presses Return in the chat's history with the caret at pos; true when the link started was
		/// exactly http://example.org/page. Mono looks for it as a program in the working folder
		/// first, and a script there by that name leaves a mark.
		/// </summary>
		private static bool LaunchesLink(IMForm chat, int pos)
		{
			string folder = Path.Combine(Path.GetTempPath(), "nhim-tests", Guid.NewGuid().ToString("N"));
			string mark = Path.Combine(folder, "launched");
			string script = Path.Combine(folder, "http:", "example.org", "page");
			Directory.CreateDirectory(Path.GetDirectoryName(script));
			// The script only creates the mark file. chmod makes it runnable, and WaitForExit lets
			// chmod finish before the key is pressed.
			File.WriteAllText(script, "#!/bin/sh\ntouch '" + mark + "'\n");
			System.Diagnostics.Process.Start("chmod", "+x '" + script + "'").WaitForExit();
			string cwd = Environment.CurrentDirectory;
			// The working folder is changed only around the key press and put back in finally,
			// even when the handler throws.
			Environment.CurrentDirectory = folder;
			try {
				TextBox history = Sandbox.Get<TextBox>(chat, "history");
				history.Focus();
				history.SelectionStart = pos;
				// The form's private key handler is called directly by name, with the history box
				// as sender.
				Sandbox.Call(chat, "IMForm_KeyDown", history, new KeyEventArgs(Keys.Return));
			} finally {
				Environment.CurrentDirectory = cwd;
			}
			// False when no mark appears within the wait, that is when nothing was started or some
			// other target was.
			return Ui.WaitFor(() => File.Exists(mark), 5);
		}

		private static string AllText(Control control)
		{
			// The control's own text followed by the text of every descendant, depth first, one
			// per line. It reads a dialog's prompt whichever control holds it.
			return control.Controls.Cast<Control>().Aggregate(control.Text, (text, child) => text + "\n" + AllText(child));
		}

		/// <summary>
		/// Covers connecting, the info label and menu while connecting, going offline and online
		/// again through the presence box, and cancelling a connect.
		/// </summary>
		[Fact]
		public void ConnectKeyAndPresenceBoxGoOnlineAndOfflineRegisteringTheNewAccount()
		{
			RosterForm form = Start();
			List<ConnectionStatus> steps = new List<ConnectionStatus>();
			// Records each status the connection passes through, checked below as one sequence.
			form.Client.ConnectionStatusChanged += delegate(object sender, EventArgs e) {
				lock (steps)
					steps.Add(((JabberConnection)sender).ConnectionStatus);
			};
			Label info = Sandbox.Get<Label>(form, "infoLabel");
			// A last presence that the presence box does not list.
			Program.Settings.LastPresence = new Presence(ShowType.away, "not listed");

			Click(form, S("Connect"));
			Assert.True(info.Visible);
			// While connecting, the label shows one of three stage texts, then a newline and a bar
			// with dots on either side, such as Connecting followed by ..|.. on the next line.
			Assert.Matches("^(" + S("NetworkLogon") + "|" + S("Connecting") + "|" + S("LoggingIn") + ")\n\\.*\\|\\.*$", info.Text);
			Assert.Equal(S("Cancel"), form.Menu.MenuItems[0].Text);
			Assert.True(Ui.WaitFor(() => form.Client.IsConnected && form.Menu.MenuItems[0] == form.chatsMenu));
			// Each stage is passed exactly once, in this order, on the way online.
			Assert.Equal("Network Connecting LoggingIn Online", string.Join(" ", steps));
			Assert.False(info.Visible);
			// A successful first login clears RegisterThis, so the account is not registered
			// again.
			Assert.False(Program.Account.RegisterThis);
			// The connection took the status of the saved last presence, even though the box has
			// no item for it.
			Assert.Equal("not listed", form.Client.Presence.Status);

			ComboBoxEx box = Sandbox.Get<ComboBoxEx>(form, "presenceComboBox");
			// Index 0 of the presence box means offline: selecting it drops the presence and
			// disconnects at once, so these asserts need no wait.
			box.SelectedIndex = 0;
			Assert.Null(form.Client.Presence);
			Assert.Equal(ConnectionStatus.Offline, form.Client.ConnectionStatus);
			Assert.Equal(S("Connect"), form.Menu.MenuItems[0].Text);

			// Picking any other presence connects again, with that show.
			box.SelectedItem = box.Items.OfType<PresenceListItem>().First(i => i.Show == ShowType.dnd);
			Assert.True(Ui.WaitFor(() => form.Client.IsConnected && form.Menu.MenuItems[0] == form.chatsMenu));
			Assert.Equal(ShowType.dnd, form.Client.Presence.Show);
			box.SelectedIndex = 0;
			Assert.Equal(ConnectionStatus.Offline, form.Client.ConnectionStatus);

			// Cancel while connecting stays offline.
			Click(form, S("Connect"));
			Click(form, S("Cancel"));
			// The condition never holds, so this only waits, giving a cancelled connect time to
			// come back online if it were going to.
			Ui.WaitFor(() => false, 1);
			Assert.Equal(ConnectionStatus.Offline, form.Client.ConnectionStatus);
			Assert.Equal(S("Connect"), form.Menu.MenuItems[0].Text);
		}

		[Fact]
		public void EmptyPasswordIsAskedForAndWrongOneBringsAuthenticationPrompt()
		{
			RosterForm form = Start(false, null);
			// The program's own user name is passed, so the peer registers that account with the
			// password secret.
			string user = NewPeer(user: Program.Account.Jid.User).Client.Username;
			string prompt = null;
			// The handler given here runs on the dialog when it appears; Pending at 0 shows that
			// the password box did come up.
			using (Dialogs dialogs = new Dialogs().Then<InputBoxForm>(f => {
				prompt = AllText(f);
				Ui.Cancel(f);
			})) {
				Click(form, S("Connect"));
				Assert.Equal(0, dialogs.Pending);
			}
			// The prompt names the account it asks for, and cancelling it leaves the program
			// offline with no presence.
			Assert.Contains(user + "@localhost", prompt);
			Assert.Null(form.Client.Presence);

			// A wrong password: the message box is answered Yes, which leads to the options dialog
			// where the right password is set.
			using (Dialogs dialogs = new Dialogs().Then<InputBoxForm>(f => {
				f.Value = "wrong";
				Ui.Ok(f);
			}).ThenMessageBox(DialogResult.Yes).Then<OptionsForm>(f => {
				Ui.SetOption(f, "Password", "secret");
				Ui.Ok(f);
			})) {
				Click(form, S("Connect"));
				// The dialogs open while connecting, so the test waits until all of them are
				// answered and the new password reaches the account.
				Assert.True(Ui.WaitFor(() => dialogs.Pending == 0 && Program.Account.Password == "secret"), "dialogs left: " + dialogs.Pending);
			}
			// The connection gets the password after the account does. The failed attempt leaves
			// it offline until Connect is clicked again.
			Assert.True(Ui.WaitFor(() => form.Client.Password == "secret"));
			Assert.Equal(ConnectionStatus.Offline, form.Client.ConnectionStatus);
			GoOnline();
		}

		[Fact]
		public void RosterShowsPresenceSortedWithOfflineAndCollapsibleGroups()
		{
			RosterForm form = Start();
			// bravo has a status text and charlie is away. delta has no account, so it never comes
			// online.
			Peer alpha = NewPeer(), bravo = NewPeer(true, ShowType.NONE, "here"), charlie = NewPeer(true, ShowType.away, null);
			GoOnline();
			Jid delta = new Jid("nobody" + Guid.NewGuid().ToString("N") + "@localhost");
			// Contacts are added out of order, so the rows below show that the roster sorts by
			// name. Alpha and Bravo go in G1, Charlie and Delta in G2.
			foreach (KeyValuePair<Jid, string> contact in new Dictionary<Jid, string> { { charlie.Jid, "Charlie" }, { delta, "Delta" }, { bravo.Jid, "Bravo" }, { alpha.Jid, "Alpha" } }) {
				form.Client.Contacts.Add(contact.Key);
				form.Client.Contacts.Rename(contact.Key, contact.Value, contact.Value == "Alpha" || contact.Value == "Bravo" ? "G1" : "G2");
			}
			// Offline contacts are hidden at first, and a status text follows the name after " -
			// ".
			WaitForRows("Alpha|Bravo - here|Charlie");
			ListView roster = Sandbox.Get<ListView>(form, "roster");
			// Row 2 is Charlie, and his away show sets the row's image.
			Assert.Equal((int)RosterForm.ImageIndex.Away, roster.Items[2].ImageIndex);

			Click(form, S("ShowOffline"));
			WaitForRows("Alpha|Bravo - here|Charlie|Delta");
			Click(form, S("ShowGroups"));
			// A group row shows online over total: G2 has Charlie online out of Charlie and Delta,
			// so (1/2).
			WaitForRows("G1 (2/2)|Alpha|Bravo - here|G2 (1/2)|Charlie|Delta");

			Select("G2");
			// Activating a group row collapses it and hides its contacts; activating it again
			// expands it.
			Sandbox.Call(form, "roster_ItemActivate", null, EventArgs.Empty);
			WaitForRows("G1 (2/2)|Alpha|Bravo - here|G2 (1/2)");
			Assert.Equal((int)RosterForm.ImageIndex.GroupCollapsed, roster.Items[3].ImageIndex);
			Select("G2");
			Sandbox.Call(form, "roster_ItemActivate", null, EventArgs.Empty);
			WaitForRows("G1 (2/2)|Alpha|Bravo - here|G2 (1/2)|Charlie|Delta");
		}

		[Fact]
		public void NewContactGetInfoRenameRegroupAndDelete()
		{
			RosterForm form = Start();
			Peer bob = NewPeer();
			// bob stores his vcard on the server before the program goes online; the callback
			// counts only a result reply as stored.
			VcardIq vcard = new VcardIq(IqType.set);
			vcard.Vcard.Nickname = "Bobby";
			vcard.Vcard.Fullname = "Bob Builder";
			bool stored = false;
			bob.Client.IqGrabber.SendIq(vcard, (s, iq, d) => stored = iq.Type == IqType.result, null);
			Assert.True(Ui.WaitFor(() => stored));
			GoOnline();
			List<RosterItem> pushes = new List<RosterItem>();
			// Records the roster pushes the program's connection receives, to check what reached
			// the server and not just the rows.
			form.Client.OnRosterItem += (s, item) => {
				lock (pushes)
					pushes.Add(item);
			};

			// The new-contact box takes bob's bare JID. A chat window opens for him, and he
			// receives a subscribe request.
			using (new Dialogs().Then<InputBoxForm>(f => {
				f.Value = bob.Jid.Bare;
				Ui.Ok(f);
			})) {
				Click(form, S("NewContactText"));
			}
			Assert.True(form.IMForms[bob.Jid].Visible);
			bob.WaitFor(PresenceType.subscribe);
			// The row shows the vcard nickname Bobby, although no name was given for the contact.
			WaitForRows("Bobby");

			Select(bob.Jid);
			Click(form, S("GetInfoText"));
			// Get info writes bob's full name into his chat window.
			WaitForChat(bob.Jid, string.Format(S("FullnameFormat"), "Bob Builder"));

			// The label of the name field includes the current name, and Friends becomes the
			// group.
			using (new Dialogs().Then<LocalizableObjectDisplayForm>(f => {
				Ui.SetOption(f, string.Format(S("NewNamePrompt"), "Bobby"), "Robert");
				Ui.SetOption(f, S("Group"), "Friends");
				Ui.Ok(f);
			})) {
				Select(bob.Jid);
				Click(form, S("RenameText"));
			}
			WaitForRows("Robert");
			// The server sends the new name and group back as a roster push.
			Assert.True(Ui.WaitFor(() => {
				lock (pushes)
					return pushes.Any(i => i.Name == "Robert" && i.GetGroups()[0].Value == "Friends");
			}), "no roster push");

			Select(bob.Jid);
			Click(form, S("DeleteContact"));
			WaitForRows("");
			// Deleting brings a roster push with subscription remove, drops bob from Contacts and
			// sends him unsubscribe.
			Assert.True(Ui.WaitFor(() => {
				lock (pushes)
					return pushes.Any(i => i.Subscription == SubscriptionType.remove);
			}), "not removed");
			Assert.False(form.Client.Contacts.Contains(bob.Jid));
			bob.WaitFor(PresenceType.unsubscribe);
		}

		[Fact]
		public void AuthorisationFromTheChatMenuAndCustomStatusSeenByThePeer()
		{
			RosterForm form = Start();
			// With approve false, bob accepts nothing by himself, so every answer in this test
			// comes from the test.
			Peer bob = NewPeer(false);
			GoOnline();
			bob.Send(IMForm.CreatePresence(null, Program.Account.Jid, PresenceType.subscribe));
			// bob's request appears in his chat window as an authorisation request.
			IMForm chat = WaitForChat(bob.Jid, S("AuthorizationRequest"));

			Click(chat, S("AuthorizeText"));
			bob.WaitFor(PresenceType.subscribed);

			// "New status" is the last item of the presence box.
			using (new Dialogs().Then<LocalizableObjectDisplayForm>(f => {
				Ui.SetOption(f, S("Status"), ShowType.away);
				Ui.SetOption(f, S("StatusMessage"), "at lunch");
				Ui.Ok(f);
			})) {
				ComboBoxEx box = Sandbox.Get<ComboBoxEx>(form, "presenceComboBox");
				// Selecting the last item opens the status dialog answered above, and bob then
				// sees the new presence.
				box.SelectedIndex = box.Items.Count - 1;
			}
			bob.WaitFor(p => p is Presence && ((Presence)p).Status == "at lunch" && ((Presence)p).Show == ShowType.away, "custom status");
			// Program.Done is called by name, after which the custom presence is among the saved
			// presences.
			Sandbox.Call(typeof(Program), "Done");
			Assert.Contains(Sandbox.SavedSettings().Account.SavedPresences, i => i.Status == "at lunch" && i.Show == ShowType.away);

			Click(chat, S("RequestAuthText"));
			bob.WaitFor(PresenceType.subscribe);
			// bob refuses the program's request, which shows in the chat as a denial. Decline then
			// sends him unsubscribed.
			bob.Send(IMForm.CreatePresence(null, Program.Account.Jid, PresenceType.unsubscribed));
			WaitForChat(bob.Jid, S("AuthorizationDeny"));

			Click(chat, S("DeclineAuthText"));
			bob.WaitFor(PresenceType.unsubscribed);
		}

		[Fact]
		public void ChatFromTheRosterWithPhrasesTypingReceiptsStylesAndLog()
		{
			RosterForm form = Start();
			Peer bob = NewPeer();
			// Receipts are requested, a quick text phrase becomes a menu item of the chat, and the
			// Clear style is set for the history checks.
			Program.Settings.RequestMessageDeliveryReport = true;
			Program.Settings.QuickText = new[] { "On my way" };
			Program.Settings.ChatStyle = ChatStyle.Clear;
			GoOnline();
			string name = bob.Jid.Bare;
			// A contact with no name shows as its bare JID.
			form.Client.Contacts.Add(bob.Jid);
			WaitForRows(name);

			Select(bob.Jid);
			Sandbox.Call(form, "roster_ItemActivate", null, EventArgs.Empty);
			IMForm chat = form.IMForms[bob.Jid];
			Assert.True(chat.Visible);
			// Clicking the phrase's menu item sends bob a composing notice.
			Click(chat, "On my way");
			bob.WaitFor(p => p is Message && ((Message)p).Chatstate == Chatstate.composing, "typing notice");
			// No log item without a log file; a message that arrives while typing leaves the key sending.
			TextBoxEx message = Sandbox.Get<TextBoxEx>(chat, "message");
			message.Text = "";
			Assert.Null(Sandbox.FindMenuItem(chat.Menu.MenuItems, S("ShowLogsText")));
			message.Text = "On my way";
			// SaveLogs is set just before sending, so the log file read at the end starts with
			// this chat.
			Program.Settings.SaveLogs = true;
			Click(chat, S("SendIMText"));
			bob.WaitFor(p => p is Message && ((Message)p).Body == "On my way" && p.HasTag(typeof(Request)), "message");
			// bob answers the receipt request by himself, and the line turns into its Delivered
			// form.
			WaitForChat(bob.Jid, "On my way (" + S("Delivered") + ")");

			// A message without a body carries only the composing state, which puts an image in
			// the chat's status picture.
			bob.Say(null, Chatstate.composing);
			Assert.True(Ui.WaitFor(() => Sandbox.Get<PictureBox>(chat, "statusPictureBox").Image != null), "no typing icon");
			bob.Say("Hi there");
			WaitForChat(bob.Jid, "Hi there");
			// In the Clear style the sender's name comes after a tab on a line of its own, and the
			// text may be preceded by a bracketed part.
			Assert.Matches("\t" + name + "\r\n(\\[.+\\] )?Hi there$", Ui.History(chat));
			message.Text = "Draft";
			bob.Say("While typing");
			WaitForChat(bob.Jid, "While typing");
			Click(chat, S("SendIMText"));
			bob.WaitFor(p => p is Message && ((Message)p).Body == "Draft", "message typed before");
			// Return in the history starts the link under the caret, before a space or at the end.
			bob.Say("see http://example.org/page for http://example.org/page");
			string text = Ui.History(WaitForChat(bob.Jid, "for http"));
			// A caret just before " for" ends the first link and the end of the text ends the
			// second; both must start the same URL.
			Assert.True(LaunchesLink(chat, text.IndexOf("page for")));
			Assert.True(LaunchesLink(chat, text.Length));
			// The program answers bob's receipt requests, so bob has received at least one
			// Received.
			bob.WaitFor(p => p is Message && p.HasTag(typeof(Received)), "receipt");
			Program.Settings.ChatStyle = ChatStyle.Precise;
			bob.Say("Second");
			// In the Precise style the line starts with the sender's name and a colon.
			WaitForChat(bob.Jid, name + ": Second");

			// The log file, named after the contact, holds the contact in angle brackets and then
			// the Precise line.
			Assert.Matches("<" + name + "> .*" + name + ": Second", File.ReadAllText(string.Format(Program.LogFileName, name)));
			Assert.NotNull(Sandbox.FindMenuItem(chat.Menu.MenuItems, S("ShowLogsText")));

			chat.Hide();
			// The roster menu has an item named after the open chat, and clicking it shows the
			// hidden window again.
			Click(form, name);
			Assert.True(chat.Visible);
			// Ending the chat removes it from IMForms, and with no chat left the chats menu is
			// disabled.
			Click(chat, S("EndChatText"));
			Assert.False(form.IMForms.ContainsKey(bob.Jid));
			Assert.False(form.chatsMenu.Enabled);
		}

		[Fact]
		public void MessageBehindAnotherWindowRaisesNotificationUntilTheChatOpens()
		{
			RosterForm form = Start();
			Peer bob = NewPeer(), carol = NewPeer();
			GoOnline();
			// Xvfb has no window manager: no window of the program is active, as when another one
			// is in front, and activation is raised here as a window manager would.
			Assert.Null(Form.ActiveForm);
			NotificationEx notification = Sandbox.Get<NotificationEx>(form, "notification");

			bob.Say("Ping");
			// A message while no program window is active raises the notification with the message
			// text and the open-roster text.
			Assert.True(Ui.WaitFor(() => notification.Visible && notification.Text.Contains("Ping")), "no notification");
			Assert.Contains(S("NotificationOpenRosterText"), notification.Text);
			carol.Say("Pong");
			Assert.True(Ui.WaitFor(() => notification.Text.Contains("Pong")));
			// A second message from another contact adds a text for one more event, and both chats
			// are checked in the chats menu.
			Assert.Contains(string.Format(S("NotificationMoreEventsText"), 1), notification.Text);
			Assert.Equal(2, form.chatsMenu.MenuItems.Cast<MenuItem>().Count(i => i.Checked));

			Click(form, bob.Jid.Bare);
			// OnActivated is called by name because showing the chat does not activate it here.
			// This unchecks bob's item, but the notification stays for carol's message.
			Sandbox.Call(form.IMForms[bob.Jid], "OnActivated", EventArgs.Empty);
			Assert.True(Ui.WaitFor(() => form.chatsMenu.MenuItems.Cast<MenuItem>().Count(i => i.Checked) == 1));
			Assert.True(notification.Visible);
			Click(form, carol.Jid.Bare);
			Sandbox.Call(form.IMForms[carol.Jid], "OnActivated", EventArgs.Empty);
			// Once both chats have been activated, the notification closes and no chat stays
			// checked.
			Assert.True(Ui.WaitFor(() => !notification.Visible));
			Assert.DoesNotContain(form.chatsMenu.MenuItems.Cast<MenuItem>(), i => i.Checked);
		}
	}
}
