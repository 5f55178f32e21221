/*
 * Runs the chat window for one contact JID. It shows received and sent XMPP packets in a read-only
 * history box, sends typed text, chat states and delivery receipts, and turns into a multi-user
 * conference room when the account marks the contact as one. Packets enter through HandleMessage,
 * which moves to the UI thread, records receipt IDs and formats text through ChatMessageText; it
 * then appends the text to the history and an optional log file and trims old entries. The
 * messages list keeps each entry's start and length inside the history text, so every change to
 * that text must shift those offsets to match. Typed text goes through SendMessage(string), which
 * first tries slash commands from MucCommand and otherwise sends a chat or groupchat message;
 * UpdateSendMenu rebuilds the send menu whenever the input box switches between empty and
 * non-empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using agsXMPP;
using agsXMPP.protocol.Base;
using agsXMPP.protocol.client;
using agsXMPP.protocol.extensions.chatstates;
using agsXMPP.protocol.extensions.msgreceipts;
using agsXMPP.Xml.Dom;

using CalvaVan.Utility;
using CalvaVan.WindowsMobile;

using MethodInvoker=CalvaVan.Utility.MethodInvoker;
using Process=System.Diagnostics.Process;
using Message=agsXMPP.protocol.client.Message;

namespace CalvaVan.IM.UI {
	/// <summary>
	/// Second highest level form class in the system. Class for chat UI
	/// </summary>
	public class IMForm : DialogForm {
		#region class MucCommand
		/// <summary>
		/// Describes one slash command by the arguments it takes, in order: nick, then JID, then a
		/// free comment. Commands lists the ones offered in the menu and matched by SendMessage.
		/// MSG and UNBAN have names but no entry there, so text starting with them is sent as
		/// ordinary text.
		/// </summary>
		internal class MucCommand {
			public const string INVITE = "invite";
			public const string MSG = "msg";
			public const string KICK = "kick";
			public const string BAN = "ban";
			public const string UNBAN = "unban";
			public const string VOICE = "voice";
			public const string UNVOICE = "unvoice";

			/// <summary>
			/// Each entry is (name, hasNick, hasJid, hasComment): kick, voice and unvoice take a
			/// nick, invite and ban take a JID, and all take an optional trailing comment.
			/// </summary>
			public static readonly MucCommand[] Commands = {
				new MucCommand(INVITE, false, true, true),
				new MucCommand(KICK, true, false, true),
				new MucCommand(BAN, false, true, true),
				new MucCommand(VOICE, true, false, true),
				new MucCommand(UNVOICE, true, false, true),
		   };

			public string Name;
			public bool HasNick;
			public bool HasJid;
			public bool HasComment;

			public MucCommand(string name, bool hasNick, bool hasJid, bool hasComment) {
				Name = name;
				HasNick = hasNick;
				HasJid = hasJid;
				HasComment = hasComment;
			}

			/// <summary>
			/// Reads the arguments that follow the command word. A nick or a JID is required and
			/// makes the call fail if absent; whatever is left becomes the comment. Returns false
			/// only when a needed nick or JID is missing.
			/// </summary>
			public bool Extract(string text, int startIndex, out string nick, out Jid jid, out string comment) {
				jid = null;
				nick = null;
				comment = null;

				// ExtractWord moves startIndex past the word and its trailing spaces, so a
				// following JID or comment is read from where the nick ended.
				if (HasNick) {
					// If the command word ends the text, startIndex equals the length and the call
					// fails here, e.g. for a bare "/kick".
					if (startIndex < text.Length) {
						nick = ExtractWord(text, startIndex, out startIndex);
					} else {
						return false;
					}
				}

				if (HasJid) {
					if (startIndex < text.Length) {
						jid = new Jid(ExtractWord(text, startIndex, out startIndex));
					} else {
						return false;
					}
				}

				// Example: for "/kick bob too loud", startIndex arrives at 6, nick becomes "bob",
				// startIndex moves to 10 and the comment is "too loud". For "/kick bob" the
				// comment stays null.
				if (HasComment && startIndex < text.Length) {
					comment = text.Substring(startIndex);
				}

				return true;
			}
		}
		#endregion

		#region Events
		/// <summary>
		/// Puts the chosen command in front of whatever is already typed, so "bob" becomes "/kick
		/// bob" and the old text becomes the first argument. The caret then moves to the end so the
		/// user can add more.
		/// </summary>
		private void mucCommandMenuItem_Click(object sender, EventArgs e) {
			MenuItem menu = (MenuItem)sender;

			message.Text = String.Format( "/{0} {1}", menu.Text, message.Text );
			message.SelectionStart = message.Text.Length;
		}

		/// <summary>
		/// Performs a MUC command
		/// </summary>
		private bool Perform(string command, string nick, Jid jid, string comment) {
			switch (command) {
				case MucCommand.INVITE:
					if (String.IsNullOrEmpty(comment)) {
						Client.MucManager.Invite(jid, Contact);
					} else {
						Client.MucManager.Invite(jid, Contact, comment);
					}
					break;

				case MucCommand.MSG:
					return false;

				case MucCommand.KICK:
					if (String.IsNullOrEmpty(comment)) {
						Client.MucManager.KickOccupant(Contact, nick);
					} else {
						Client.MucManager.KickOccupant(Contact, nick, comment);
					}
					break;

				case MucCommand.BAN:
					if (String.IsNullOrEmpty(comment)) {
						Client.MucManager.BanUser(Contact, jid);
					} else {
						Client.MucManager.BanUser(Contact, jid, comment);
					}
					break;

				case MucCommand.UNBAN:
					return false;

				case MucCommand.VOICE:
					Client.MucManager.GrantVoice(Contact, nick, comment);
					return true;

				case MucCommand.UNVOICE:
					Client.MucManager.RevokeVoice(Contact, nick, comment);
					return true;

				// Perform is called only with a name taken from Commands, so this is reached only
				// by an entry that has no case here.
				default:
					throw new ArgumentException( "Unknown command", "command" );
			}

			return true;
		}
		#endregion

		#region Properties
		/// <summary>
		/// Stored on the account, not on the form, so the flag outlives this window. The setter
		/// skips the write when the value doesn't change.
		/// </summary>
		public bool IsConference {
			get {
				return Program.Account.IsConference( Contact );
			}
			set {
				if (value == IsConference) {
					return;
				}

				Program.Account.SetConference( Contact, value );
			}
		}

		/// <summary>
		/// Unchecks the item and removes the command submenu, then leaves under the nickname that
		/// was used to join.
		/// </summary>
		private void LeaveConference() {
			conferenceMenuItem.Checked = false;

			if (sendMenu.MenuItems.Contains( mucCommandsMenu )) {
				sendMenu.MenuItems.Remove( mucCommandsMenu );
			}

			Client.MucManager.LeaveRoom( Contact, activeMucNickname );
		}

		/// <summary>
		/// Shows the conference items and asks for a nickname. It returns false if the prompt is
		/// cancelled; the room is then not joined, although the menu has already been changed. The
		/// log item is removed and added back so it stays below the command submenu.
		/// </summary>
		private bool JoinConference() {
			conferenceMenuItem.Checked = true;

			bool showLogs = sendMenu.MenuItems.Contains( showLogsMenuItem );
			if (showLogs) {
				sendMenu.MenuItems.Remove( showLogsMenuItem );
			}

			if (!sendMenu.MenuItems.Contains( mucCommandsMenu )) {
				sendMenu.MenuItems.Add( mucCommandsMenu );
			}

			if (showLogs) {
				sendMenu.MenuItems.Add( showLogsMenuItem );
			}

			// mucNickname is static, so the last nickname typed in any chat window is offered
			// next. The first time, it defaults to the user's own roster name.
			if (mucNickname == null) {
				mucNickname = Client.Contacts[Client.MyJID].Name;
			}
			using (InputBoxForm form = new InputBoxForm( Strings.Get( "MucNicknamePrompt" ), mucNickname )) {
				if (form.ShowDialog( this ) != DialogResult.OK) {
					return false;
				}

				mucNickname = form.Value;
			}

			// activeMucNickname keeps the nick actually used to join, which LeaveConference needs
			// even if another window later changes mucNickname.
			Client.MucManager.JoinRoom( Contact, activeMucNickname = mucNickname );
			return true;
		}

		/// <summary>
		/// The connection belongs to the roster form; this form keeps no reference of its own.
		/// </summary>
		public JabberConnection Client {
			get {
				return RosterForm.Client;
			}
		}

		public RosterForm RosterForm {
			get {
				return m_formCollection.RosterForm;
			}
		}
		#endregion

		#region ChatMessage
		/// <summary>
		/// Finds one displayed entry inside the history text by start offset and length, and keeps
		/// the packet ID used to match delivery receipts. EndIndex is one past the last character,
		/// e.g. start 10 and length 5 give 15.
		/// </summary>
		private class ChatMessage {
			#region Properties
			public string ID {
				get;
				private set;
			}

			public int StartIndex {
				get;
				set;
			}

			public int Length {
				get;
				set;
			}

			public int EndIndex {
				get {
					return StartIndex + Length;
				}
			}
			#endregion

			#region Methods
			public ChatMessage(string id, int startIndex, int length) {
				ID = id;
				StartIndex = startIndex;
				Length = length;
			}
			#endregion
		}
		#endregion

		/// <summary>
		/// Entries in display order. Their offsets must stay in step with HistoryText whenever that
		/// text is changed or trimmed.
		/// </summary>
		private List<ChatMessage> messages = new List<ChatMessage>();
		/// <summary>
		/// Starts true to match the empty input box. It decides what the send menu contains and
		/// whether the typing timer runs.
		/// </summary>
		private bool m_isMessageEmpty = true;

		#region Construction
		/// <summary>
		/// Order matters: InitializeComponentExtra creates menu items that
		/// InitializeLanguageStrings then labels, and it builds the first send menu.
		/// </summary>
		internal IMForm(Jid contact, IMFormCollection formCollection) {
			m_contact = contact;
			m_formCollection = formCollection;

			InitializeComponent();
			InitializeComponentExtra();
			InitializeLanguageStrings();
		}

		/// <summary>
		/// When the input box is empty, the send menu becomes a Contact menu with quick phrases,
		/// contact functions and pending file offers. When text is typed, the menu has no items,
		/// and clicking it sends the text (see sendMenu_Click).
		/// </summary>
		public void UpdateSendMenu() {
			sendMenu.MenuItems.Clear();
			if (IsMessageEmpty) {
				// Phrases

				foreach (string text in Program.Settings.QuickText) {
					MenuItem item = new MenuItem();
					item.Text = text;
					item.Click += new EventHandler(quickPhraseMenuItem_Click);
					sendMenu.MenuItems.Add( item );
				}

				if (Program.Settings.QuickText.Length > 0) {
					sendMenu.MenuItems.Add( ControlsUtility.SeparatorMenuItem() );
				}

				// Functions

				sendMenu.MenuItems.Add( authMenuItem );
				sendMenu.MenuItems.Add( infoMenuItem );
				sendMenu.MenuItems.Add( sendFileMenuItem );
				sendMenu.MenuItems.Add( renameMenuItem );
				sendMenu.MenuItems.Add( conferenceMenuItem );
				if (IsConference) {
					sendMenu.MenuItems.Add( mucCommandsMenu );
				}
				// The log item appears only once a log file for this contact exists.
				if (File.Exists( LogFileName )) {
					sendMenu.MenuItems.Add( showLogsMenuItem );
				}

				// File transfers

				foreach (FileTransfer ft in RosterForm.FileTransfers.Keys) {
					// Only transfers offered by this contact get a submenu, with Accept and Reject
					// items tagged with that transfer.
					if (JabberConnection.JidComparer.Equals( ft.Offer.From, Contact )) {
						MenuItem item = new MenuItem();
						item.Text = ft.File.Name;

						TaggedMenuItem<FileTransfer> acceptItem = new TaggedMenuItem<FileTransfer>();
						acceptItem.Text = Strings.Get( "Accept" );
						acceptItem.Tag = ft;
						acceptItem.Click += new EventHandler(accept_Click);

						TaggedMenuItem<FileTransfer> rejectItem = new TaggedMenuItem<FileTransfer>();
						rejectItem.Text = Strings.Get( "Reject" );
						rejectItem.Tag = ft;
						rejectItem.Click += new EventHandler(reject_Click);

						item.MenuItems.Add( acceptItem );
						item.MenuItems.Add( rejectItem );

						sendMenu.MenuItems.Add( item );
					}
				}

				sendMenu.Text = Strings.Get("Contact");
			} else {
				sendMenu.Text = Strings.Get("SendIMText");
			}
		}

		/// <summary>
		/// Creates the menu items the designer doesn't, hooks up the clipboard handlers and builds
		/// the conference command submenu. On HPC devices no context menus are built, so those
		/// fields stay null there.
		/// </summary>
		private void InitializeComponentExtra() {
			clipboard = new ClipboardUtility(this);

			addContactMenuItem = new MenuItem();
			addContactMenuItem.Click += new EventHandler(addContactMenuItem_Click);

			authMenuItem = new MenuItem();
			requestAuthMenuItem = new MenuItem();
			authorizeMenuItem = new MenuItem();
			declineAuthMenuItem = new MenuItem();

			infoMenuItem = new MenuItem();
			sendFileMenuItem = new MenuItem();
			renameMenuItem = new MenuItem();
			conferenceMenuItem = new MenuItem();
			showLogsMenuItem = new MenuItem();

			authMenuItem.MenuItems.Add( requestAuthMenuItem );
			authMenuItem.MenuItems.Add( authorizeMenuItem );
			authMenuItem.MenuItems.Add( declineAuthMenuItem );

			requestAuthMenuItem.Click += new EventHandler(menuItemRequestAuthorization_Click);
			authorizeMenuItem.Click += new EventHandler(menuItemAuthorize_Click);
			declineAuthMenuItem.Click += new EventHandler(menuItemDeclineAuthorization_Click);

			infoMenuItem.Click += new EventHandler(infoMenuItem_Click);
			sendFileMenuItem.Click += new EventHandler(sendFileMenuItem_Click);
			renameMenuItem.Click += new EventHandler(renameMenuItem_Click);
			conferenceMenuItem.Click += new EventHandler(conferenceItem_Click);
			showLogsMenuItem.Click += new EventHandler(showLogsMenuItem_Click);

			history.Font = FontScaling.SetFontSize(history.Font, Program.Settings.ChatFontSize);

			if (Device.PlatformType != PlatformType.HPC) {
				historyCopyMenuItem = new MenuItem();
				historyCopyMenuItem.Click += new EventHandler(clipboard.CopyHandler);
				historySelectAllMenuItem = new MenuItem();
				historySelectAllMenuItem.Click += new EventHandler(clipboard.SelectAllHandler);

				historyContextMenu = new ContextMenu();
				historyContextMenu.MenuItems.Add( historyCopyMenuItem );
				historyContextMenu.MenuItems.Add( historySelectAllMenuItem );
				history.ContextMenu = historyContextMenu;

				editCutMenuItem.Click += new EventHandler(clipboard.CutHandler);
				editCopyMenuItem.Click += new EventHandler(clipboard.CopyHandler);
				editPasteMenuItem.Click += new EventHandler(clipboard.PasteHandler);
				editSelectAllMenuItem.Click += new EventHandler(clipboard.SelectAllHandler);

				messageCutMenuItem = new MenuItem();
				messageCopyMenuItem = new MenuItem();
				messagePasteMenuItem = new MenuItem();
				messageSelectAllMenuItem = new MenuItem();

				messageCutMenuItem.Click += new EventHandler(clipboard.CutHandler);
				messageCopyMenuItem.Click += new EventHandler(clipboard.CopyHandler);
				messagePasteMenuItem.Click += new EventHandler(clipboard.PasteHandler);
				messageSelectAllMenuItem.Click += new EventHandler(clipboard.SelectAllHandler);

				messageContextMenu = new ContextMenu();
				messageContextMenu.MenuItems.Add( messageCutMenuItem );
				messageContextMenu.MenuItems.Add( messageCopyMenuItem );
				messageContextMenu.MenuItems.Add( messagePasteMenuItem );
				messageContextMenu.MenuItems.Add( ControlsUtility.SeparatorMenuItem() );
				messageContextMenu.MenuItems.Add( messageSelectAllMenuItem );
				message.ContextMenu = messageContextMenu;
			}

			try {
				history.ScrollBars = ScrollBars.Vertical;
			} catch (NotSupportedException) {
				// Windows Mobile 2003 thows this exception...
			}

			// Built once here; it is added to the send menu only while the chat is a conference.
			mucCommandsMenu = new MenuItem();
			mucCommandsMenu.Text = Strings.Get("MucCommandsText");

			foreach (MucCommand cmd in MucCommand.Commands) {
				MenuItem item = new MenuItem();
				item.Text = cmd.Name;
				item.Click += new EventHandler( mucCommandMenuItem_Click );
				mucCommandsMenu.MenuItems.Add( item );
			}

			UpdateSendMenu();
			message.AfterKeyDown += new KeyEventHandler(Handlers.TextBoxTabHandler);

			// KeyPreview lets IMForm_KeyDown see keys before the focused text box does, for
			// history navigation and for Enter to send.
			KeyPreview = true;
			KeyDown += new KeyEventHandler(IMForm_KeyDown);
		}

		private void sendFileMenuItem_Click(object sender, EventArgs e) {
			RosterForm.SendFile(Contact);
		}

		/// <summary>
		/// The menu has no items only while text is typed, so a click at that point acts as Send.
		/// </summary>
		private void sendMenu_Click(object sender, EventArgs e) {
			if (0 == sendMenu.MenuItems.Count) {
				SendCurrentMessage();
			}
		}

		/// <summary>
		/// Replaces the current selection in the input box with the phrase, or inserts it at the
		/// caret.
		/// </summary>
		private void quickPhraseMenuItem_Click(object sender, EventArgs e) {
			message.SelectedText = ((MenuItem)sender).Text;
		}

		/// <summary>
		/// Runs at construction and can run again to relabel the menus. The HPC check matches
		/// InitializeComponentExtra, which creates those items only on other platforms.
		/// </summary>
		internal void InitializeLanguageStrings() {
			Text = Strings.Get("WindowTitle");
			authMenuItem.Text = Strings.Get("AuthorizationMenuText");
			authorizeMenuItem.Text = Strings.Get("AuthorizeText");
			requestAuthMenuItem.Text = Strings.Get("RequestAuthText");
			declineAuthMenuItem.Text = Strings.Get("DeclineAuthText");
			chatMenu.Text = Strings.Get("Menu");
			endChatMenuItem.Text = Strings.Get("EndChatText");
			showRosterMenuItem.Text = Strings.Get("ShowRosterText");
			chatsMenu.Text = Strings.Get("ChatsMenuText");
			infoMenuItem.Text = Strings.Get("GetInfoText");
			sendFileMenuItem.Text = Strings.Get("SendFile");
			renameMenuItem.Text = Strings.Get("RenameText");
			if (Device.PlatformType != PlatformType.HPC) {
				historyCopyMenuItem.Text = Strings.Get("Copy");
				historySelectAllMenuItem.Text = Strings.Get("SelectAll");

				messageCutMenuItem.Text = Strings.Get("Cut");
				messageCopyMenuItem.Text = Strings.Get("Copy");
				messagePasteMenuItem.Text = Strings.Get("Paste");
				messageSelectAllMenuItem.Text = Strings.Get("SelectAll");
			}
			editMenu.Text = Strings.Get("Edit");
			editCutMenuItem.Text = Strings.Get("Cut");
			editCopyMenuItem.Text = Strings.Get("Copy");
			editPasteMenuItem.Text = Strings.Get("Paste");
			editSelectAllMenuItem.Text = Strings.Get("SelectAll");
			conferenceMenuItem.Text = Strings.Get("Conference");
			showLogsMenuItem.Text = Strings.Get("ShowLogsText");
		}
		#endregion

		/// <summary>
		/// For a conference contact the room is joined on load, and cancelling the nickname prompt
		/// closes the window at once.
		/// </summary>
		private void IMForm_Load(object sender, EventArgs e) {
			if (RosterForm.InputPanel != null) {
				RosterForm.InputPanel.EnabledChanged += new EventHandler(inputPanel_EnabledChanged);
			}

			if (IsConference && !JoinConference()) {
				Close();
				return;
			}

			UpdateContactInfoPresence();
		}

		/// <summary>
		/// Removing a new delegate with the same target and method unsubscribes the handler added
		/// in IMForm_Load.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (RosterForm.InputPanel != null) {
				RosterForm.InputPanel.EnabledChanged -= new EventHandler(inputPanel_EnabledChanged);
			}

			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		public void ShowAndActivate() {
			Show();
			Activate();
		}

#region Properties
		public Jid Contact {
			get {
				return m_contact;
			}
		}

		private string HistoryText {
			get {
				return history.Text;
			}
			set {
				history.Text = value;
			}
		}
#endregion

#region Incoming and outgoing messages
		/// <summary>
		/// Entry point for every packet shown in this chat, both received ones and ones this form
		/// sends. It must run on the UI thread: a call from another thread is queued with
		/// BeginInvoke and returns at once.
		/// </summary>
		public void HandleMessage(XmppPacket msg) {
			if (InvokeRequired) {
				BeginInvoke((Action<XmppPacket>)HandleMessage, msg);
				return;
			}

			// Store acknowledgement ID
			string delivered = null;

			#region Receipts and typer notifications
			// A packet addressed to the contact and not coming from it counts as the user's own.
			// Any other packet updates the contact's chat state and is checked for receipts.
			if (msg is Message) {
				Message m = (Message)msg;
				delivered = m.Id;

				if (!JabberConnection.JidComparer.Equals( msg.From, Contact ) && JabberConnection.JidComparer.Equals( msg.To, Contact )) {
					// Mine 
				} else {
					// Incoming
					contactChatState = m.Chatstate;
					// A message with no chat state but an older composing event still shows the
					// typing icon.
					if (m.Chatstate == Chatstate.None && m.XEvent != null && m.XEvent.Composing) {
						contactChatState = Chatstate.composing;
					}
					UpdateContactInfoPresence();

					// Send Delivered notification
					if (m.HasTag( typeof(Request) )) {
						// The acknowledgement reuses the incoming message's ID so the sender can
						// match it to its own entry.
						Message ack = new Message(m.From, Client.MyJID);
						ack.Id = m.Id;
						ack.AddChild(new Received());
						SendMessage( ack );
					}

					// Display them if necessary
					if (m.HasTag( typeof(Received) )) {
						// Finds the history entry whose ID matches. If none matches, the loop ends
						// with msgIndex equal to Count and nothing is marked.
						int msgIndex;
						if (m.Id != null) {
							for (msgIndex = 0; msgIndex < messages.Count; msgIndex++) {
                                if (m.Id.Equals(messages[msgIndex].ID)) {
									break;
								}
							}
						} else {
							// Just take the last if IDs are not supported by the client
							msgIndex = messages.Count - 1;
						}

						// msgIndex is -1 when the list is empty and the receipt has no ID, so both
						// bounds are checked.
						if (msgIndex >= 0 && msgIndex < messages.Count) {
							int lastIndex = messages[msgIndex].EndIndex;
							string endText = String.Format(" ({0})", Strings.Get("Delivered"));
							// Appending at the very end shifts no other entry. Inserting in the
							// middle grows this entry and moves every later start. Example with a
							// 12-character mark: entry 0 ends at 20 and entry 1 starts at 22;
							// afterwards entry 0 ends at 32 and entry 1 starts at 34.
							if (lastIndex == HistoryText.Length) {
								HistoryText += endText;
							} else {
								HistoryText = HistoryText.Insert( lastIndex, endText );
								messages[msgIndex].Length += endText.Length;

								for (int i = msgIndex + 1; i < messages.Count; i++) {
									messages[i].StartIndex += endText.Length;
								}
							}
						}
					}
				}

				// A conference subject replaces the contact name in the window title.
				if (IsConference && m.Subject != null) {
					mucSubject = m.Subject;
					UpdateContactInfoPresence();
				}
			}

			if ((msg is IQ) && ((IQ)msg).Vcard != null) {
				UpdateContactInfoPresence();
			}
			#endregion

			string fromName, text;
			DateTime msgTime;
			// ChatMessageText returns null when RosterForm.MessageText finds no text. Such packets
			// then change nothing below.
			if ((text = ChatMessageText(msg, out fromName, out msgTime)) != null) {
				// Entries are separated by a line break that belongs to neither entry, so
				// StartIndex is taken after it.
				if (messages.Count > 0) {
					HistoryText += "\r\n";
				}
				// delivered holds the message ID, or null for packets that aren't messages, so
				// those entries can be marked delivered only through the no-ID fallback.
				messages.Add( new ChatMessage( delivered, HistoryText.Length, text.Length ) );
				HistoryText += text;

				// Saving to the history file
				if (Program.Settings.SaveLogs) {
					if (!Directory.Exists( Program.LogsDirectory )) {
						Directory.CreateDirectory( Program.LogsDirectory );
					}

					// A line break is written before the new line only when the file already
					// existed, so the file never starts with one.
					bool append = File.Exists( LogFileName );
					using (StreamWriter sw = File.AppendText( LogFileName )) {
						if (append) {
							sw.Write( "\r\n" );
						}

						sw.Write( string.Format( "[{0:G}] <{1}> {2}",
							msgTime, fromName, text ) );
					}

					// Shows the log item once the first log line has been written, unless a message
					// is being typed and the menu sends it.
					if (IsMessageEmpty && !sendMenu.MenuItems.Contains( showLogsMenuItem )) {
						sendMenu.MenuItems.Add( showLogsMenuItem );
					}
				}
				// Rebuilds the send menu when this packet is a file offer from someone else, so
				// its Accept and Reject items appear.
				foreach (FileTransfer ft in RosterForm.FileTransfers.Keys) {
					if (ft.IsOffer( msg ) && !JabberConnection.JidComparer.Equals( ft.Offer.From, Client.MyJID )) {
						UpdateSendMenu();
					}
				}
				lock (messages) {
					// Above 50 entries, at least 10 of the oldest are dropped at once so trimming
					// doesn't happen on every message; e.g. at 51 entries 10 are removed, leaving
					// 41. The text before the new first entry, including its separator, is cut,
					// and every start shifts down by that amount.
					if (messages.Count > MAX_MESSAGE_COUNT) {
						int oldMessagesCount = Math.Max( REMOVE_MESSAGES_COUNT, messages.Count - MAX_MESSAGE_COUNT );
						messages.RemoveRange( 0, oldMessagesCount );

						int correction = messages[0].StartIndex;
						HistoryText = HistoryText.Substring( correction );

						for (int i = 0; i < messages.Count; i++) {
							messages[i].StartIndex -= correction;
						}
					}
				}

				// Scrolling to the last message
				history.SelectionStart = HistoryText.Length;
				history.ScrollToCaret();

				// Kept so ChatMessageText can tell whether the next packet has the same sender and
				// skip repeating the nick.
				lastMessage = msg;
			}
		}

		/// <summary>
		/// Builds the display line: a header chosen by the chat style setting, then the text. An
		/// outgoing packet without From is credited to the user's own roster name or a localized
		/// default. In a conference the sender shown is the resource of the room JID.
		/// </summary>
		private string ChatMessageText(XmppPacket msg, out string fromName, out DateTime msgTime) {
			if (msg.From == null) {
				if (Client.Contacts.HasName( Client.MyJID )) {
					fromName = Client.Contacts[Client.MyJID].Name;
				} else {
					fromName = Strings.Get( "OwnNickname" );
				}
			} else if (IsConference) {
				fromName = msg.From.Resource;
			} else {
				fromName = Client.Contacts[msg.From].Name;
			}

			// A delayed-delivery stamp replaces the local time, so offline messages show their
			// stamped time.
			msgTime = DateTime.Now;
			if ((msg is Message) && (((Message)msg).XDelay != null)) {
				msgTime = ((Message)msg).XDelay.Stamp;
			}

			string text = RosterForm.MessageText(msg);

			if (text == null) {
				return null;
			}

			StringBuilder sb = new StringBuilder( text.Length );
			bool printNick;

			// Clear prints the nick on its own tab-indented line only when the sender changes, and
			// the time only when the minute changes. The date is added once the day moves past the
			// last shown time. Example: lines from one sender at 10:15:05 and 10:15:40 show the
			// time only once; a third line at 10:16 shows it again.
			switch (Program.Settings.ChatStyle) {
				case ChatStyle.Clear:
					// The first packet always prints the nick. Conference packets are compared
					// with the separate MUC comparer.
					printNick = lastMessage == null ||
						(IsConference ?
						!JabberConnection.MucJidComparer.Equals( msg.From, lastMessage.From ) :
						!JabberConnection.JidComparer.Equals( msg.From, lastMessage.From ));

					if (printNick) {
						sb.AppendFormat("\t{0}\r\n", fromName);
					}

					if ((lastShownTime != null) && (msgTime.Date > lastShownTime.Value.Date)) {
						sb.AppendFormat("[{0:d} {0:t}] ", msgTime);
						lastShownTime = msgTime;
					} else if ((lastShownTime == null) || ((int)msgTime.TimeOfDay.TotalMinutes != (int)lastShownTime.Value.TimeOfDay.TotalMinutes)) {
						sb.AppendFormat("[{0:t}] ", msgTime);
						lastShownTime = msgTime;
					}

					break;

				// Precise puts the time and sender before every line and adds the date when the
				// day has moved on. Other styles add no header.
				case ChatStyle.Precise:
					if ((lastShownTime != null) && (msgTime.Date > lastShownTime.Value.Date)) {
						sb.AppendFormat("[{0:d} {0:t}] ", msgTime);
					} else {
						sb.AppendFormat("[{0:t}] ", msgTime);
					}
					sb.AppendFormat("{0}: ", fromName);
					lastShownTime = msgTime;
					break;
			}

			sb.Append( text );
			return sb.ToString();
		}

		/// <summary>
		/// Picks a free name in the personal folder by adding a counter: if "a.txt" exists it tries
		/// "a (1).txt", then "a (2).txt". On non-HPC devices a save dialog lets the user change the
		/// name, and cancelling returns before anything is sent.
		/// </summary>
		private void accept_Click(object sender, EventArgs e) {
			FileTransfer ft = ((TaggedMenuItem<FileTransfer>)sender).Tag;

			string fileName = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.Personal ), Path.GetFileName( ft.File.Name ) );
			FileInfo fileInfo = new FileInfo( fileName );
			int counter = 1;
			string basePath = fileInfo.DirectoryName + Path.DirectorySeparatorChar + fileInfo.Name;
			// Cuts the extension from the full path, e.g. "a.txt" gives a base path ending in "a".
			basePath = basePath.Remove( basePath.Length - fileInfo.Extension.Length, fileInfo.Extension.Length );
			while (File.Exists( fileName )) {
				fileName = string.Format( "{0} ({2}){1}", basePath, fileInfo.Extension, counter++ );
			}

			if (Device.PlatformType != PlatformType.HPC) {
				SaveFileDialog sfd = new SaveFileDialog();
				if (!string.IsNullOrEmpty( fileInfo.Extension )) {
					// The filter lists the file's own extension first, then all files.
					sfd.Filter = string.Format( "*{0}|*{0}|*.*|*.*", fileInfo.Extension );
				}
				sfd.FileName = fileName;
				if (sfd.ShowDialog() != DialogResult.Cancel) {
					fileName = sfd.FileName;
				} else {
					return;
				}
			}

			// The accept notice is queued to run after this handler returns, while the file is
			// created and the stream started right now.
			BeginInvoke((Action<FileTransfer>)AcceptFile, ft);

			FileStream fs = File.Create(fileName);
			ft.BeginReceiveStream( Client, fs );
		}

		/// <summary>
		/// Sends the reject, then shows the resulting packet both in this chat and in the roster.
		/// </summary>
		private void reject_Click(object sender, EventArgs e) {
			FileTransfer ft = ((TaggedMenuItem<FileTransfer>)sender).Tag;

			XmppPacket msg = ft.SendReject( Client );
			HandleMessage( msg );
			RosterForm.HandleMessage( msg );
		}

		/// <summary>
		/// Runs after accept_Click returns, and shows the accept packet in both places the same way
		/// a reject is shown.
		/// </summary>
		private void AcceptFile(FileTransfer ft) {
			XmppPacket msg = ft.SendAccept( Client );
			HandleMessage( msg );
			RosterForm.HandleMessage( msg );
		}

		/// <summary>
		/// Program.LogFileName is a format string filled with the bare JID, so all resources of a
		/// contact share one log.
		/// </summary>
		private string LogFileName {
			get {
				return string.Format( Program.LogFileName, Contact.Bare );
			}
		}
#endregion

#region Updating UI
		/// <summary>
		/// Refreshes the header: presence or conference icon, chat-state icon, title, status text
		/// and photo. Unlike HandleMessage, it blocks with Invoke when called off the UI thread. It
		/// does nothing without a connection, a contact list or an entry for this contact.
		/// </summary>
		public void UpdateContactInfoPresence() {
			if (InvokeRequired) {
				Invoke((MethodInvoker)UpdateContactInfoPresence);
				return;
			}

			if (Client == null || Client.Contacts == null) {
				return;
			}

			ContactCollection.ContactData contact = Client.Contacts[Contact];
			if (contact == null) {
				return;
			}

			// Conference comes first, then connecting, then the contact's own presence.
			presencePictureBox.Image = RosterForm.GetImage(
				IsConference ?
				RosterForm.ImageIndex.SmallConference :
				Client.IsConnecting ?
				RosterForm.ImageIndex.Connecting :
				RosterForm.PresenceImageIndex(contact.Presence));
			
			RosterForm.ImageIndex? statusImageIndex = null;
			// Chat-state icons are shown only while the contact has a presence.
			if (Client.Contacts[Contact].Presence != null) {
				statusImageIndex = ChatStatusImageIndex(contactChatState);
			} else {
				statusImageIndex = null;
			}
			statusPictureBox.Image = statusImageIndex == null ? null :RosterForm.GetImage((RosterForm.ImageIndex)statusImageIndex);

			// The send menu is disabled while the connection is down.
			sendMenu.Enabled = Client.IsConnected;

			string text = IsConference && !String.IsNullOrEmpty(mucSubject) ? mucSubject : contact.Name;
			this.Text = String.Format(Strings.Get("AdditionalTextWindowTitle"), text);

			if ((contact.Presence != null) && !String.IsNullOrEmpty(contact.Presence.Status)) {
				noticeLabel.Text = contact.Presence.Status + "\r\n" + Contact.Bare;
			} else {
				noticeLabel.Text = Contact.Bare;
			}

			// A photo larger than the label's height is scaled into a square of that size, keeping
			// its proportions; e.g. with a label 32 high, a 64x48 photo becomes 32x24 with a top
			// offset of 4. A smaller photo is centered unscaled in that square at the right edge.
			Image photo = Client.Contacts[Contact].Image;
			if (photo == null) {
				photoPictureBox.Visible = false;
				noticeLabel.Width = Width - noticeLabel.Left;
			} else {
				photoPictureBox.Visible = true;
				int maxPictureWidth = noticeLabel.Height;
				if ((photo.Height > maxPictureWidth) || (photo.Width > maxPictureWidth)) {
					photoPictureBox.SizeMode = PictureBoxSizeMode.StretchImage;
					if (photo.Height < photo.Width) {
						photoPictureBox.Width = maxPictureWidth;
						photoPictureBox.Height = maxPictureWidth * photo.Height / photo.Width;
					} else {
						photoPictureBox.Height = maxPictureWidth;
						photoPictureBox.Width = maxPictureWidth * photo.Width / photo.Height;
					}
					photoPictureBox.Left = Width - photoPictureBox.Width;
					photoPictureBox.Top = (maxPictureWidth - photoPictureBox.Height) / 2;
				} else {
					photoPictureBox.SizeMode = PictureBoxSizeMode.Normal;
					photoPictureBox.Left = Width - maxPictureWidth + (maxPictureWidth - photo.Width) / 2;
					photoPictureBox.Top = (maxPictureWidth - photo.Height) / 2;
					photoPictureBox.Width = photo.Width;
					photoPictureBox.Height = photo.Height;
				}
				// The label shrinks so its text ends where the photo starts.
				noticeLabel.Width = photoPictureBox.Left - noticeLabel.Left;
			}
			photoPictureBox.Image = photo;
		}

		/// <summary>
		/// Only composing and paused have icons; any unlisted value throws.
		/// </summary>
		private static RosterForm.ImageIndex? ChatStatusImageIndex(Chatstate chatstate) {
			switch (chatstate) {
				case Chatstate.gone:
				case Chatstate.None:
				case Chatstate.active:
				case Chatstate.inactive:
					return null;

				case Chatstate.composing:
					return RosterForm.ImageIndex.Typing;

				case Chatstate.paused:
					return RosterForm.ImageIndex.Paused;

				default:
					throw new ArgumentException("Invalid chatstate.", "chatstate");
			}
		}

#region Typing notifications
		/// <summary>
		/// Sends active or composing when the box switches between empty and non-empty, and also on
		/// the first change after a pause so the contact sees typing resume. The timer restarts on
		/// every set, so paused is sent 5 seconds after the last edit while text remains.
		/// </summary>
		protected bool IsMessageEmpty {
			get {
				return m_isMessageEmpty;
			}
			set {
				if (m_isMessageEmpty != value || m_paused) {
					m_paused = false;
					m_isMessageEmpty = value;
					SendChatStateMessage(m_isMessageEmpty ? Chatstate.active : Chatstate.composing);
					UpdateSendMenu();
				}

				// Disabling first resets the countdown before it is enabled again.
				typingTimer.Enabled = false;
				typingTimer.Enabled = !m_isMessageEmpty;
			}
		}

		/// <summary>
		/// Runs on every edit; the setter ignores edits that don't change emptiness unless a pause
		/// was sent.
		/// </summary>
		private void message_TextChanged(object sender, EventArgs e) {
			IsMessageEmpty = message.Text == string.Empty;
		}

		/// <summary>
		/// Chat states go only to one-to-one chats, and only while connected.
		/// </summary>
		private void SendChatStateMessage(Chatstate chatstate) {
			if (Client.IsConnected && !IsConference) {
				Message msg = new Message( Contact );
				msg.Type = MessageType.chat;
				msg.Chatstate = chatstate;
				SendMessage( msg );
			}
		}

		/// <summary>
		/// m_paused makes the next edit send composing again.
		/// </summary>
		private void typingTimer_Tick(object sender, EventArgs e) {
			SendChatStateMessage( Chatstate.paused );
			m_paused = true;
			typingTimer.Enabled = false;
		}
#endregion
#endregion

#region Actions
		/// <summary>
		/// Text starting with "/" is carried out as a command if the word is a known command, its
		/// arguments parse and Perform handles it. Anything else, unknown commands included, goes
		/// out as a message. Returns whether something was sent or performed.
		/// </summary>
		public bool SendMessage(string text) {
			if (text.StartsWith( "/" )) {
				int textEndIndex;
				string word = ExtractWord( text, 1, out textEndIndex );

				foreach (MucCommand cmd in MucCommand.Commands) {
					if (cmd.Name == word) {
						string nick;
						Jid jid;
						string comment;
						if (cmd.Extract( text, textEndIndex, out nick, out jid, out comment )
							&& Perform( cmd.Name, nick, jid, comment )) {
							return true;
						}
					}
				}
			}

			// Conference text is sent as groupchat with no chat state. One-to-one text carries
			// active, which ends the composing state.
			Message msg = new Message( Contact, null, IsConference ? MessageType.groupchat : MessageType.chat, text );
			if (!IsConference) {
				msg.Chatstate = Chatstate.active;
			}
			// A receipt request is added when the setting is on; HandleMessage matches the reply
			// by message ID.
			if (Program.Settings.RequestMessageDeliveryReport) {
				msg.AddChild( new Request() );
			}

			return SendMessage( msg );
		}

		/// <summary>
		/// Returns the text from startIndex up to the next space and sets endIndex past that space
		/// and any spaces after it. Example: ("/ban  x", 1) returns "ban" with endIndex 6. With no
		/// space, the word runs to the end and endIndex equals the length.
		/// </summary>
		private static string ExtractWord(string text, int startIndex, out int endIndex) {
			endIndex = text.IndexOf( ' ', startIndex );
			if (endIndex < 0) {
				endIndex = text.Length;
			}

			string result = text.Substring( startIndex, endIndex - startIndex );

			while (endIndex < text.Length && text[endIndex] == ' ') {
				endIndex++;
			}

			return result;
		}

		/// <summary>
		/// In a conference the sent packet isn't shown here; only what arrives later through
		/// HandleMessage is displayed.
		/// </summary>
		public bool SendMessage(XmppPacket msg) {
			if (Client.IsConnected && Client.TrySend( msg )) {
				if (!IsConference) {
					HandleMessage( msg );
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// The input is cleared only after a successful send, so a failed send keeps the text.
		/// m_isMessageEmpty is set before clearing, so the TextChanged that follows sees no change
		/// and sends no extra active state unless a pause was sent.
		/// </summary>
		private void SendCurrentMessage() {
			if (!IsMessageEmpty) {
				if (SendMessage( message.Text )) {
					m_isMessageEmpty = true;
					message.Text = string.Empty;
					UpdateSendMenu();
				}
				message.Focus();
			}
		}

		/// <summary>
		/// Sends gone if text was left unsent, leaves the room when in one, stops the typing timer
		/// and removes this form from the collection before the base closing runs.
		/// </summary>
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
			if (!IsMessageEmpty) {
				// Message isn't sent. Interrupt typing.
				SendChatStateMessage(Chatstate.gone);
			}

			typingTimer.Enabled = false;
			if (IsConference) {
				LeaveConference();
			}

			m_formCollection.Remove(Contact);

			base.OnClosing( e );
		}
#endregion

#region History navigation
		/// <summary>
		/// With the history focused, Up and Down move the caret one line at a time and leave the
		/// box past either end, while Return opens an absolute URI under the caret. In the input
		/// box, Enter sends.
		/// </summary>
		private void IMForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e) {
			if (history.Focused) {
				int pos = history.SelectionStart;

				if (e.KeyCode == Keys.Down) {
					// Moves to the character after the next line break. Reaching the last
					// character moves focus to the next control instead.
					do {
						pos++;
					} while (pos < history.Text.Length - 1 && history.Text[pos - 1] != '\n');

					if (pos >= history.Text.Length - 1) {
						this.SelectNextControl( history, true, true, false, true );
						e.Handled = true;
					} else {
						history.SelectionStart = pos;
						history.SelectionLength = 0;
						history.ScrollToCaret();

						e.Handled = true;
					}
				} else if (e.KeyCode == Keys.Up) {
					// Moves back to the start of the current or previous line. pos drops below
					// zero only when the caret started at 0.
					do {
						pos--;
					} while (pos > 0 && history.Text[pos - 1] != '\n');

					if (pos < 0) {
						this.SelectNextControl( history, false, true, false, true );
						e.Handled = true;
					} else {
						history.SelectionStart = pos;
						history.SelectionLength = 0;
						history.ScrollToCaret();

						e.Handled = true;
					}
				} else if (e.KeyCode == Keys.Return) {
					#region Launching links
					if (HistoryText.Length > 0) {
						int linkStartIndex;
						int linkEndIndex;

						// At the very end the search starts from the last character, because
						// LastIndexOfAny doesn't accept a start equal to the length.
						if (pos == HistoryText.Length) {
							linkStartIndex = HistoryText.LastIndexOfAny( StringsUtility.Whitespace, HistoryText.Length - 1 ) + 1;
							linkEndIndex = HistoryText.Length;
						} else {
							// Otherwise the word is bounded by the whitespace before and after
							// pos; the +1 turns -1 (no whitespace) into 0.
							linkStartIndex = HistoryText.LastIndexOfAny( StringsUtility.Whitespace, pos ) + 1;
							linkEndIndex = HistoryText.IndexOfAny( StringsUtility.Whitespace, pos );
						}

						if (linkEndIndex == -1) {
							linkEndIndex = HistoryText.Length;
						}

						// The end index is the separator after the link, or the end of the text. With the
						// caret on a separator the start lies past it, and the link is empty.
						int linkLength = Math.Max( 0, linkEndIndex - linkStartIndex );
						string link = HistoryText.Substring( linkStartIndex, linkLength );

						// Only well-formed absolute URIs are launched, and a failed launch is
						// ignored.
						if (Uri.IsWellFormedUriString( link, UriKind.Absolute )) {
							try {
								Process.Start( link, null );
							} catch (Win32Exception) { }
						}
					}
					#endregion

					e.Handled = true;
				}
			} else if (message.Focused) {
				if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Return) {
					SendCurrentMessage();
					e.Handled = true;
				}
			}
		}
#endregion

#region Layout operations
		/// <summary>
		/// Lays the form out again when the soft input panel opens or closes, but only while the
		/// form is shown.
		/// </summary>
		private void inputPanel_EnabledChanged(object sender, EventArgs e) {
			if (Visible) {
				DoLayout();
			}
		}

		/// <summary>
		/// Turning the large-message setting on or off doubles or halves the input box and moves
		/// the bottom edge of the history; largeChatField keeps the applied state, so each change
		/// is done once. History then fills the space above the input box and input panel,
		/// overlapping it by one pixel. Example: client 268 high, panel 80, history top 32, input
		/// 21 gives history height 136 and input top 167.
		/// </summary>
		public void DoLayout() {
			if (largeChatField != Program.Settings.LargeMessageField) {
				if (Program.Settings.LargeMessageField) {
					history.Height -= message.Height;
					message.Top -= message.Height;
					message.Height += message.Height;
					message.Multiline = true;
				} else {
					message.Height /= 2;
					message.Top += message.Height;
					history.Height += message.Height;
					message.Multiline = false;
				}

				largeChatField = Program.Settings.LargeMessageField;
			}

			history.Width = message.Width = ClientSize.Width;

			int clientHeight = ClientSize.Height;
			if (RosterForm.InputPanel != null && RosterForm.InputPanel.Enabled) {
				clientHeight -= RosterForm.InputPanel.Bounds.Height;
			}

			history.Height = clientHeight - history.Top - message.Height + 1;
			message.Top = history.Bottom - 1;

			message.BringToFront();
			history.ScrollToCaret();
		}
#endregion

#region UI events
		/// <summary>
		/// Focusing the input lays the form out again, clears the roster's pending events for this
		/// contact, enables cut and select-all, and can force the input panel open.
		/// </summary>
		private void message_GotFocus(object sender, EventArgs e) {
			HandleActivated();

			EnableTextEditCommands(true);

			if (Program.Settings.AlwaysShowSip && RosterForm.InputPanel != null) {
				RosterForm.InputPanel.Enabled = true;
			}
		}

		/// <summary>
		/// Subscription packets go through SendMessage, so they are dropped while disconnected.
		/// </summary>
		private void menuItemRequestAuthorization_Click(object sender, EventArgs e) {
			SendMessage( CreatePresence( null, Contact, PresenceType.subscribe ) );
		}

		private void menuItemAuthorize_Click(object sender, EventArgs e) {
			SendMessage( CreatePresence( null, Contact, PresenceType.subscribed ) );
		}

		private void menuItemDeclineAuthorization_Click(object sender, EventArgs e) {
			SendMessage( CreatePresence( null, Contact, PresenceType.unsubscribed ) );
		}

		private void endChatMenuItem_Click(object sender, EventArgs e) {
			Close();
		}

		private void IMForm_Activated(object sender, EventArgs e) {
			HandleActivated();
		}

		/// <summary>
		/// Shared by form activation and by focus on either text box.
		/// </summary>
		private void HandleActivated() {
			DoLayout();
			RosterForm.DismissEvents(Contact);
		}

		private void addContactMenuItem_Click(object sender, EventArgs e) {
			Client.Contacts.Add(Contact);
		}

		/// <summary>
		/// Hides rather than closes, so the chat and its history stay alive.
		/// </summary>
		private void showRosterMenuItem_Click(object sender, EventArgs e) {
			Hide();
			RosterForm.Activate();
		}

		private void infoMenuItem_Click(object sender, EventArgs e) {
			RosterForm.RequestContactInfo(Contact);
		}

		private void renameMenuItem_Click(object sender, EventArgs e) {
			RosterForm.RenameContact(Contact, this);
		}

		private void history_GotFocus(object sender, EventArgs e) {
			EnableTextEditCommands(false);
			HandleActivated();
		}

		/// <summary>
		/// Only cut and select-all follow focus; copy and paste keep their state.
		/// </summary>
		private void EnableTextEditCommands(bool enableEditing) {
			editCutMenuItem.Enabled = editSelectAllMenuItem.Enabled = enableEditing;
		}

		/// <summary>
		/// Flips the stored flag, then joins or leaves. Cancelling the nickname prompt closes the
		/// chat.
		/// </summary>
		private void conferenceItem_Click(object sender, EventArgs e) {
			IsConference = !IsConference;

			if (IsConference) {
				if (!JoinConference()) {
					Close();
					return;
				}
			} else {
				LeaveConference();
			}
		}

		/// <summary>
		/// Opens the log file with whatever program the device links to it.
		/// </summary>
		private void showLogsMenuItem_Click(object sender, EventArgs e) {
			Process.Start( LogFileName, string.Empty );
		}

		private void IMForm_Resize(object sender, EventArgs e) {
			DoLayout();
		}
		#endregion

		/// <summary>
		/// Builds a bare presence packet; this form passes a null sender for subscription requests
		/// and replies.
		/// </summary>
		public static agsXMPP.protocol.client.Presence CreatePresence(Jid from, Jid to, PresenceType type) {
			agsXMPP.protocol.client.Presence p = new agsXMPP.protocol.client.Presence();
			p.From = from;
			p.To = to;
			p.Type = type;
			return p;
		}

		#region Auto-generated code
		/// <summary>
		/// Designer layout for a 240x268 client area. Menu texts are left empty here and filled in
		/// by InitializeLanguageStrings.
		/// </summary>
		private void InitializeComponent() {
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.sendMenu = new System.Windows.Forms.MenuItem();
			this.chatMenu = new System.Windows.Forms.MenuItem();
			this.editMenu = new System.Windows.Forms.MenuItem();
			this.editCutMenuItem = new System.Windows.Forms.MenuItem();
			this.editCopyMenuItem = new System.Windows.Forms.MenuItem();
			this.editPasteMenuItem = new System.Windows.Forms.MenuItem();
			this.editSelectAllMenuItem = new System.Windows.Forms.MenuItem();
			System.Windows.Forms.MenuItem menuItem12 = new System.Windows.Forms.MenuItem();
			this.chatsMenu = new System.Windows.Forms.MenuItem();
			this.endChatMenuItem = new System.Windows.Forms.MenuItem();
			this.showRosterMenuItem = new System.Windows.Forms.MenuItem();
			this.typingTimer = new System.Windows.Forms.Timer();
			this.noticeLabel = new System.Windows.Forms.Label();
			this.presencePictureBox = new System.Windows.Forms.PictureBox();
			this.photoPictureBox = new System.Windows.Forms.PictureBox();
			this.statusPictureBox = new System.Windows.Forms.PictureBox();
			this.message = new CalvaVan.WindowsMobile.TextBoxEx();
			this.history = new CalvaVan.WindowsMobile.TextBoxEx();
			this.SuspendLayout();
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.Add(this.sendMenu);
			this.mainMenu.MenuItems.Add(this.chatMenu);
			// 
			// sendMenu
			// 
			this.sendMenu.Text = "";
			this.sendMenu.Click += new System.EventHandler(this.sendMenu_Click);
			// 
			// chatMenu
			// 
			this.chatMenu.MenuItems.Add(this.editMenu);
			this.chatMenu.MenuItems.Add(menuItem12);
			this.chatMenu.MenuItems.Add(this.chatsMenu);
			this.chatMenu.MenuItems.Add(this.endChatMenuItem);
			this.chatMenu.MenuItems.Add(this.showRosterMenuItem);
			this.chatMenu.Text = "";
			// 
			// editMenu
			// 
			this.editMenu.MenuItems.Add(this.editCutMenuItem);
			this.editMenu.MenuItems.Add(this.editCopyMenuItem);
			this.editMenu.MenuItems.Add(this.editPasteMenuItem);
			this.editMenu.MenuItems.Add(this.editSelectAllMenuItem);
			this.editMenu.Text = "";
			// 
			// editCutMenuItem
			// 
			this.editCutMenuItem.Text = "";
			// 
			// editCopyMenuItem
			// 
			this.editCopyMenuItem.Text = "";
			// 
			// editPasteMenuItem
			// 
			this.editPasteMenuItem.Text = "";
			// 
			// editSelectAllMenuItem
			// 
			this.editSelectAllMenuItem.Text = "";
			// 
			// menuItem12
			// 
			menuItem12.Text = "-";
			// 
			// chatsMenu
			// 
			this.chatsMenu.Enabled = false;
			this.chatsMenu.Text = "";
			// 
			// endChatMenuItem
			// 
			this.endChatMenuItem.Text = "";
			this.endChatMenuItem.Click += new System.EventHandler(this.endChatMenuItem_Click);
			// 
			// showRosterMenuItem
			// 
			this.showRosterMenuItem.Text = "";
			this.showRosterMenuItem.Click += new System.EventHandler(this.showRosterMenuItem_Click);
			// 
			// noticeLabel
			// 
			this.noticeLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.noticeLabel.Location = new System.Drawing.Point(16, 0);
			this.noticeLabel.Name = "noticeLabel";
			this.noticeLabel.Size = new System.Drawing.Size(224, 32);
			// 
			// presencePictureBox
			// 
			this.presencePictureBox.Location = new System.Drawing.Point(0, 0);
			this.presencePictureBox.Name = "presencePictureBox";
			this.presencePictureBox.Size = new System.Drawing.Size(16, 16);
			// 
			// photoPictureBox
			// 
			this.photoPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.photoPictureBox.Location = new System.Drawing.Point(208, 0);
			this.photoPictureBox.Name = "photoPictureBox";
			this.photoPictureBox.Size = new System.Drawing.Size(32, 32);
			// 
			// statusPictureBox
			// 
			this.statusPictureBox.Location = new System.Drawing.Point(0, 16);
			this.statusPictureBox.Name = "statusPictureBox";
			this.statusPictureBox.Size = new System.Drawing.Size(16, 16);
			// 
			// typingTimer
			// 
			this.typingTimer.Interval = 5000;
			this.typingTimer.Tick += new System.EventHandler(this.typingTimer_Tick);
			// 
			// message
			// 
			this.message.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.message.Location = new System.Drawing.Point(0, 248);
			this.message.Name = "message";
			this.message.Size = new System.Drawing.Size(240, 21);
			this.message.TabIndex = 0;
			this.message.GotFocus += new System.EventHandler(this.message_GotFocus);
			this.message.TextChanged += new System.EventHandler(this.message_TextChanged);
			// 
			// history
			// 
			this.history.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.history.Location = new System.Drawing.Point(0, 32);
			this.history.Multiline = true;
			this.history.Name = "history";
			this.history.ReadOnly = true;
			this.history.Size = new System.Drawing.Size(240, 217);
			this.history.TabIndex = 5;
			this.history.GotFocus += new System.EventHandler(this.history_GotFocus);
			// 
			// IMForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.history);
			this.Controls.Add(this.message);
			this.Controls.Add(this.statusPictureBox);
			this.Controls.Add(this.photoPictureBox);
			this.Controls.Add(this.presencePictureBox);
			this.Controls.Add(this.noticeLabel);
			this.Menu = this.mainMenu;
			this.Name = "IMForm";
			this.Activated += new System.EventHandler(this.IMForm_Activated);
			this.Load += new System.EventHandler(this.IMForm_Load);
			this.Resize += new System.EventHandler(this.IMForm_Resize);
			this.ResumeLayout(false);

		}

		/// <summary>
		/// The trimming threshold and smallest removal batch used by HandleMessage.
		/// </summary>
		private const int MAX_MESSAGE_COUNT = 50;
		private const int REMOVE_MESSAGES_COUNT = 10;

		private Jid m_contact;
		private IMFormCollection m_formCollection;

		private MenuItem authMenuItem;
		private MenuItem requestAuthMenuItem;
		private MenuItem authorizeMenuItem;
		private MenuItem declineAuthMenuItem;
		private MenuItem infoMenuItem;
		private MenuItem sendFileMenuItem;
		private MenuItem renameMenuItem;
		private MenuItem conferenceMenuItem;
		private MenuItem showLogsMenuItem;

		private MenuItem addContactMenuItem;
		private MenuItem historyCopyMenuItem;
		private MenuItem historySelectAllMenuItem;
		private ContextMenu historyContextMenu;
		private MenuItem messageCutMenuItem;
		private MenuItem messageCopyMenuItem;
		private MenuItem messagePasteMenuItem;
		private MenuItem messageSelectAllMenuItem;
		private ContextMenu messageContextMenu;
		private MenuItem mucCommandsMenu;

		/// <summary>
		/// Clipboard driver
		/// </summary>
		private ClipboardUtility clipboard;

		/// <summary>
		/// The last displayed packet, used only to decide whether the Clear style repeats the
		/// sender.
		/// </summary>
		private XmppPacket lastMessage;
		/// <summary>
		/// Null until the first line with a time is shown.
		/// </summary>
		private DateTime? lastShownTime;

		/// <summary>
		/// The last chat state received from the contact, drawn as the status icon.
		/// </summary>
		private Chatstate contactChatState;
		private bool m_paused;
		/// <summary>
		/// Static, so every chat window shares it as the default nickname.
		/// </summary>
		private static string mucNickname;
		private string activeMucNickname;
		/// <summary>
		/// The large layout currently applied, compared with the setting in DoLayout. It starts
		/// false to match the designer's single-line box.
		/// </summary>
		private bool largeChatField;
		private string mucSubject;

		private System.ComponentModel.IContainer components;
		private MainMenu mainMenu;
		private TextBoxEx message;
		private MenuItem chatMenu;
		private MenuItem endChatMenuItem;
		private Label noticeLabel;
		private PictureBox presencePictureBox;
		private PictureBox photoPictureBox;
		private MenuItem showRosterMenuItem;
		private PictureBox statusPictureBox;
		internal MenuItem chatsMenu;
		private MenuItem editMenu;
		private MenuItem editCutMenuItem;
		private MenuItem editCopyMenuItem;
		private MenuItem editPasteMenuItem;
		private MenuItem editSelectAllMenuItem;
		private System.Windows.Forms.Timer typingTimer;
		private MenuItem sendMenu;
		private TextBoxEx history;
		#endregion
	}
}
