/*
 * Main roster window of a Windows Mobile XMPP client. It builds a JabberConnection from the saved
 * account, mirrors the contacts into a sorted ListView, and routes each incoming packet to
 * per-contact chat forms in IMForms, with sounds or HTML notifications. Connection events arrive
 * on other threads and are marshalled onto the UI thread with Invoke or BeginInvoke before they
 * touch controls. UpdateStatus is the hub: it swaps the soft-key menu, shows either the roster or
 * a connecting progress line, and rebuilds the list. The presence combo box drives SetPresence,
 * which can prompt for the account or the password. The form also handles file transfer offers,
 * bytestream proxy discovery, mail notices, ad-hoc commands, updater prompts and the settings
 * dialogs.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Resources;
using System.Text;
using System.Threading;
using CalvaVan.Utility;
using CalvaVan.WindowsMobile;
using CalvaVan.IM.Gmail;

using agsXMPP;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.Base;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.disco;
using agsXMPP.protocol.iq.vcard;
using agsXMPP.protocol.extensions.bytestreams;
using agsXMPP.protocol.extensions.commands;

using MethodInvoker = CalvaVan.Utility.MethodInvoker;
using Message = agsXMPP.protocol.client.Message;

namespace CalvaVan.IM.UI
{
	/// <summary>
	/// Top-level form kept alive for the whole session; every close attempt that does not start
	/// from Exit is cancelled, and the chat forms are reached through IMForms, which is built with
	/// this form.
	/// </summary>
	public class RosterForm : DialogForm
	{
		/// <summary>
		/// Launch-count period for automatic update checks: CheckErrorsUsageUpdates checks when
		/// LaunchCount is a multiple of 5, e.g. at launches 5, 10 and 15.
		/// </summary>
		private const int UPDATE_CHECK_LAUNCH_COUNT = 5;
		private const int SEND_USAGE_LAUNCH_COUNT_BASE = 2;
		/// <summary>
		/// Width of the connecting progress line, in dots.
		/// </summary>
		private const int DOTS_IN_LINE = 30;
		/// <summary>
		/// Minimum gap, in seconds, between two message sounds in PlayActiveMessageSound; messages
		/// arriving sooner play no sound.
		/// </summary>
		private const int MESSAGE_SOUND_MINIMUM_PAUSE = 5;

		/// <summary>
		/// Avatar cell for notificationHtml: {0} is the avatar file path, {1} is the attribute name
		/// width or height, and {2} is its value in pixels.
		/// </summary>
		private const string notificationAvatarHtml = "<td><img  {1}='{2}' src='file://{0}' /></td>";
		/// <summary>
		/// Debounce delay, in milliseconds, used by ScheduleUpdateRoster.
		/// </summary>
		private const int ROSTER_UPDATE_DELAY = 500;

		#region Fields
		
		/// <summary>
		/// Looks up presence and group images by name in the assembly resources; see GetImage.
		/// </summary>
		private ResourceManager resourceMan = new ResourceManager("CalvaVan.IM.UI.Properties.Resources", typeof(Properties.Resources).Assembly);

		#region Auto-generated, creation
		
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.MenuItem generalMenu;
		private System.Windows.Forms.MenuItem aboutMenuItem;
		private System.Windows.Forms.MenuItem exitMenuItem;
		private System.Windows.Forms.ContextMenu rosterContextMenu;
		private System.Windows.Forms.MenuItem rosterInfoMenuItem;
		private System.Windows.Forms.MenuItem rosterRenameMenuItem;
		private System.Windows.Forms.MenuItem rosterDeleteMenuItem;
		private System.Windows.Forms.MenuItem optionsMenuItem;
		private System.Windows.Forms.PictureBox ownPresenceImage;
		private System.Windows.Forms.Label infoLabel;
		private System.Windows.Forms.MenuItem connectCancelSetupMenuItem;
		private System.Windows.Forms.MenuItem rosterNewContactMenuItem;
		private System.Windows.Forms.MenuItem feedbackMenuItem;
		private System.Windows.Forms.MenuItem contactMenu;
		private System.Windows.Forms.MenuItem newContactMenuItem;
		private System.Windows.Forms.MenuItem infoMenuItem;
		private System.Windows.Forms.MenuItem renameMenuItem;
		private System.Windows.Forms.MenuItem deleteMenuItem;
		private System.Windows.Forms.Timer preventStandbyTimer;
		private System.Windows.Forms.MenuItem updateCheckMenuItem;
		private System.Windows.Forms.MenuItem moreMenu;
		private System.Windows.Forms.MenuItem accountMenuItem;
		private System.Windows.Forms.MenuItem showOfflineMenuItem;
		private System.Windows.Forms.MenuItem showGroupsMenuItem;
		private System.Windows.Forms.MenuItem serverMenu;
		private System.Windows.Forms.MenuItem agentsMenuItem;
		private System.Windows.Forms.MenuItem changePasswordMenuItem;
		private System.Windows.Forms.Timer presenceComboCloseWaitTimer;
		private System.Windows.Forms.MenuItem transportLogOnMenuItem;
		private System.Windows.Forms.MenuItem transportLogOffMenuItem;
		private System.Windows.Forms.MenuItem rosterTransportLogOnMenuItem;
		private System.Windows.Forms.MenuItem rosterTransportLogOffMenuItem;
		private System.Windows.Forms.MenuItem commandsMenuItem;
		private System.Windows.Forms.MenuItem rosterCommandsMenuItem;
		private System.Windows.Forms.MenuItem conferenceModeMenuItem;
		private System.Windows.Forms.MenuItem rosterConferenceModeMenuItem;
		private System.Windows.Forms.ImageList presenceImageList;
		/// <summary>
		/// Background of group header rows, taken from the top-left pixel of the collapsed-group
		/// image in InitializeImages.
		/// </summary>
		private Color groupBackColor;
		/// <summary>
		/// Left soft-key menu while online; its items carry an IMForm tag, and the checked ones are
		/// counted as pending events by EventCount.
		/// </summary>
		internal System.Windows.Forms.MenuItem chatsMenu;

		#endregion
		#region Auto-generated, creation

		/// <summary>
		/// Built in code by InitializeComponentExtra, not by the designer method; each row's Tag is
		/// either a contact Jid or a group name string.
		/// </summary>
		private ListView roster;
		/// <summary>
		/// Stays null if the platform throws NotSupportedException during InitializeComponentExtra.
		/// </summary>
		private NotificationEx notification;
		/// <summary>
		/// Created in the same try block as the notification, so it is also null when notifications
		/// are unsupported.
		/// </summary>
		private Microsoft.WindowsCE.Forms.InputPanel inputPanel;
		private ComboBoxEx presenceComboBox;
		/// <summary>
		/// Designer layout. Menu texts are left empty here and filled by InitializeLanguageStrings.
		/// mainMenu's contents are later replaced by UpdateStatus, depending on the connection
		/// state. The roster context-menu items share their click handlers with the matching
		/// Contact menu items.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.connectCancelSetupMenuItem = new System.Windows.Forms.MenuItem();
			this.generalMenu = new System.Windows.Forms.MenuItem();
			this.contactMenu = new System.Windows.Forms.MenuItem();
			this.newContactMenuItem = new System.Windows.Forms.MenuItem();
			this.infoMenuItem = new System.Windows.Forms.MenuItem();
			this.renameMenuItem = new System.Windows.Forms.MenuItem();
			this.deleteMenuItem = new System.Windows.Forms.MenuItem();
			this.transportLogOnMenuItem = new System.Windows.Forms.MenuItem();
			this.transportLogOffMenuItem = new System.Windows.Forms.MenuItem();
			this.commandsMenuItem = new System.Windows.Forms.MenuItem();
			this.conferenceModeMenuItem = new System.Windows.Forms.MenuItem();
			this.serverMenu = new System.Windows.Forms.MenuItem();
			this.agentsMenuItem = new System.Windows.Forms.MenuItem();
			this.changePasswordMenuItem = new System.Windows.Forms.MenuItem();
			this.moreMenu = new System.Windows.Forms.MenuItem();
			this.accountMenuItem = new System.Windows.Forms.MenuItem();
			this.optionsMenuItem = new System.Windows.Forms.MenuItem();
			this.showOfflineMenuItem = new System.Windows.Forms.MenuItem();
			this.showGroupsMenuItem = new System.Windows.Forms.MenuItem();
			this.aboutMenuItem = new System.Windows.Forms.MenuItem();
			this.feedbackMenuItem = new System.Windows.Forms.MenuItem();
			this.updateCheckMenuItem = new System.Windows.Forms.MenuItem();
			this.exitMenuItem = new System.Windows.Forms.MenuItem();
			this.rosterContextMenu = new System.Windows.Forms.ContextMenu();
			this.rosterNewContactMenuItem = new System.Windows.Forms.MenuItem();
			this.rosterInfoMenuItem = new System.Windows.Forms.MenuItem();
			this.rosterRenameMenuItem = new System.Windows.Forms.MenuItem();
			this.rosterDeleteMenuItem = new System.Windows.Forms.MenuItem();
			this.rosterTransportLogOnMenuItem = new System.Windows.Forms.MenuItem();
			this.rosterTransportLogOffMenuItem = new System.Windows.Forms.MenuItem();
			this.rosterCommandsMenuItem = new System.Windows.Forms.MenuItem();
			this.rosterConferenceModeMenuItem = new System.Windows.Forms.MenuItem();
			this.ownPresenceImage = new System.Windows.Forms.PictureBox();
			this.infoLabel = new System.Windows.Forms.Label();
			this.preventStandbyTimer = new System.Windows.Forms.Timer();
			this.presenceComboBox = new CalvaVan.WindowsMobile.ComboBoxEx();
			this.presenceComboCloseWaitTimer = new System.Windows.Forms.Timer();
			System.Windows.Forms.MenuItem generalSeparator = new System.Windows.Forms.MenuItem();
			System.Windows.Forms.MenuItem rosterSeparator = new System.Windows.Forms.MenuItem();
			System.Windows.Forms.MenuItem contactSeparator = new System.Windows.Forms.MenuItem();
			System.Windows.Forms.MenuItem serverSeparator = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			generalSeparator.Text = "-";
			rosterSeparator.Text = "-";
			contactSeparator.Text = "-";
			serverSeparator.Text = "-";
			// 
			// rosterContextMenu
			// 
			this.rosterContextMenu.MenuItems.Add(this.rosterNewContactMenuItem);
			this.rosterContextMenu.MenuItems.Add(rosterSeparator);
			this.rosterContextMenu.MenuItems.Add(this.rosterInfoMenuItem);
			this.rosterContextMenu.MenuItems.Add(this.rosterRenameMenuItem);
			this.rosterContextMenu.MenuItems.Add(this.rosterDeleteMenuItem);
			this.rosterContextMenu.MenuItems.Add(this.rosterTransportLogOnMenuItem);
			this.rosterContextMenu.MenuItems.Add(this.rosterTransportLogOffMenuItem);
			this.rosterContextMenu.MenuItems.Add(this.rosterCommandsMenuItem);
			this.rosterContextMenu.MenuItems.Add(this.rosterConferenceModeMenuItem);
			// 
			// rosterNewContactMenuItem
			// 
			this.rosterNewContactMenuItem.Text = "";
			this.rosterNewContactMenuItem.Click += new System.EventHandler(this.newContactMenuItem_Click);
			// 
			// rosterInfoMenuItem
			// 
			this.rosterInfoMenuItem.Text = "";
			this.rosterInfoMenuItem.Click += new System.EventHandler(this.infoMenuItem_Click);
			// 
			// rosterRenameMenuItem
			// 
			this.rosterRenameMenuItem.Text = "";
			this.rosterRenameMenuItem.Click += new System.EventHandler(this.renameMenuItem_Click);
			// 
			// rosterDeleteMenuItem
			// 
			this.rosterDeleteMenuItem.Text = "";
			this.rosterDeleteMenuItem.Click += new System.EventHandler(this.deleteMenuItem_Click);
			// 
			// rosterTransportLogOnMenuItem
			// 
			this.rosterTransportLogOnMenuItem.Text = "";
			this.rosterTransportLogOnMenuItem.Click += new System.EventHandler(this.transportLogOnMenuItem_Click);
			// 
			// rosterTransportLogOffMenuItem
			// 
			this.rosterTransportLogOffMenuItem.Text = "";
			this.rosterTransportLogOffMenuItem.Click += new System.EventHandler(this.transportLogOffMenuItem_Click);
			// 
			// rosterCommandsMenuItem
			// 
			this.rosterCommandsMenuItem.Text = "";
			this.rosterCommandsMenuItem.Click += new System.EventHandler(this.commandsMenuItem_Click);
			// 
			// rosterConferenceModeMenuItem
			// 
			this.rosterConferenceModeMenuItem.Text = "";
			this.rosterConferenceModeMenuItem.Click += new System.EventHandler(this.conferenceModeMenuItem_Click);
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.Add(this.connectCancelSetupMenuItem);
			this.mainMenu.MenuItems.Add(this.generalMenu);
			// 
			// connectCancelSetupMenuItem
			// 
			this.connectCancelSetupMenuItem.Text = "";
			this.connectCancelSetupMenuItem.Click += new System.EventHandler(this.connectCancelSetupMenu_Click);
			// 
			// generalMenu
			// 
			this.generalMenu.MenuItems.Add(this.contactMenu);
			this.generalMenu.MenuItems.Add(generalSeparator);
			this.generalMenu.MenuItems.Add(this.serverMenu);
			this.generalMenu.MenuItems.Add(serverSeparator);
			this.generalMenu.MenuItems.Add(this.moreMenu);
			this.generalMenu.MenuItems.Add(this.exitMenuItem);
			this.generalMenu.Text = "";
			// 
			// contactMenu
			// 
			this.contactMenu.MenuItems.Add(this.newContactMenuItem);
			this.contactMenu.MenuItems.Add(contactSeparator);
			this.contactMenu.MenuItems.Add(this.infoMenuItem);
			this.contactMenu.MenuItems.Add(this.renameMenuItem);
			this.contactMenu.MenuItems.Add(this.deleteMenuItem);
			this.contactMenu.MenuItems.Add(this.transportLogOnMenuItem);
			this.contactMenu.MenuItems.Add(this.transportLogOffMenuItem);
			this.contactMenu.MenuItems.Add(this.commandsMenuItem);
			this.contactMenu.MenuItems.Add(this.conferenceModeMenuItem);
			this.contactMenu.Text = "";
			// 
			// newContactMenuItem
			// 
			this.newContactMenuItem.Text = "";
			this.newContactMenuItem.Click += new System.EventHandler(this.newContactMenuItem_Click);
			// 
			// infoMenuItem
			// 
			this.infoMenuItem.Text = "";
			this.infoMenuItem.Click += new System.EventHandler(this.infoMenuItem_Click);
			// 
			// renameMenuItem
			// 
			this.renameMenuItem.Text = "";
			this.renameMenuItem.Click += new System.EventHandler(this.renameMenuItem_Click);
			// 
			// deleteMenuItem
			// 
			this.deleteMenuItem.Text = "";
			this.deleteMenuItem.Click += new System.EventHandler(this.deleteMenuItem_Click);
			// 
			// transportLogOnMenuItem
			// 
			this.transportLogOnMenuItem.Text = "";
			this.transportLogOnMenuItem.Click += new System.EventHandler(this.transportLogOnMenuItem_Click);
			// 
			// transportLogOffMenuItem
			// 
			this.transportLogOffMenuItem.Text = "";
			this.transportLogOffMenuItem.Click += new System.EventHandler(this.transportLogOffMenuItem_Click);
			// 
			// commandsMenuItem
			// 
			this.commandsMenuItem.Text = "";
			this.commandsMenuItem.Click += new System.EventHandler(this.commandsMenuItem_Click);
			// 
			// conferenceModeMenuItem
			// 
			this.conferenceModeMenuItem.Text = "";
			this.conferenceModeMenuItem.Click += new System.EventHandler(this.conferenceModeMenuItem_Click);
			// 
			// serverMenu
			// 
			this.serverMenu.MenuItems.Add(this.agentsMenuItem);
			this.serverMenu.MenuItems.Add(this.changePasswordMenuItem);
			this.serverMenu.Text = "";
			// 
			// agentsMenuItem
			// 
			this.agentsMenuItem.Text = "";
			this.agentsMenuItem.Click += new System.EventHandler(this.agentsMenuItem_Click);
			// 
			// changePasswordMenuItem
			// 
			this.changePasswordMenuItem.Text = "";
			this.changePasswordMenuItem.Click += new System.EventHandler(this.changePasswordMenuItem_Click);
			// 
			// moreMenu
			// 
			this.moreMenu.MenuItems.Add(this.accountMenuItem);
			this.moreMenu.MenuItems.Add(this.optionsMenuItem);
			this.moreMenu.MenuItems.Add(this.showOfflineMenuItem);
			this.moreMenu.MenuItems.Add(this.showGroupsMenuItem);
			this.moreMenu.MenuItems.Add(this.aboutMenuItem);
			this.moreMenu.MenuItems.Add(this.feedbackMenuItem);
			this.moreMenu.MenuItems.Add(this.updateCheckMenuItem);
			this.moreMenu.Text = "";
			// 
			// accountMenuItem
			// 
			this.accountMenuItem.Text = "";
			this.accountMenuItem.Click += new System.EventHandler(this.accountMenuItem_Click);
			// 
			// optionsMenuItem
			// 
			this.optionsMenuItem.Text = "";
			this.optionsMenuItem.Click += new System.EventHandler(this.optionsMenuItem_Click);
			// 
			// showOfflineMenuItem
			// 
			this.showOfflineMenuItem.Text = "";
			this.showOfflineMenuItem.Click += new System.EventHandler(this.showOfflineMenuItem_Click);
			// 
			// showGroupsMenuItem
			// 
			this.showGroupsMenuItem.Text = "";
			this.showGroupsMenuItem.Click += new System.EventHandler(this.showGroupsMenuItem_Click);
			// 
			// aboutMenuItem
			// 
			this.aboutMenuItem.Text = "";
			this.aboutMenuItem.Click += new System.EventHandler(this.aboutMenuItem_Click);
			// 
			// feedbackMenuItem
			// 
			this.feedbackMenuItem.Text = "";
			this.feedbackMenuItem.Click += new System.EventHandler(this.feedbackMenuItem_Click);
			// 
			// updateCheckMenuItem
			// 
			this.updateCheckMenuItem.Text = "";
			this.updateCheckMenuItem.Click += new System.EventHandler(this.updateCheckMenuItem_Click);
			// 
			// exitMenuItem
			// 
			this.exitMenuItem.Text = "";
			this.exitMenuItem.Click += new System.EventHandler(this.exitMenuItem_Click);
			// 
			// ownPresenceImage
			// 
			this.ownPresenceImage.Location = new System.Drawing.Point(3, 3);
			this.ownPresenceImage.Name = "ownPresenceImage";
			this.ownPresenceImage.Size = new System.Drawing.Size(16, 16);
			// 
			// infoLabel
			// 
			this.infoLabel.Location = new System.Drawing.Point(0, 22);
			this.infoLabel.Name = "infoLabel";
			this.infoLabel.Size = new System.Drawing.Size(240, 100);
			// 
			// preventStandbyTimer
			// 
			this.preventStandbyTimer.Interval = 10000;
			this.preventStandbyTimer.Tick += new System.EventHandler(this.preventStandbyTimer_Tick);
			// 
			// presenceComboBox
			// 
			this.presenceComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.presenceComboBox.Location = new System.Drawing.Point(22, 0);
			this.presenceComboBox.Name = "presenceComboBox";
			this.presenceComboBox.Size = new System.Drawing.Size(218, 22);
			this.presenceComboBox.TabIndex = 2;
			this.presenceComboBox.SelectedIndexChanged += new System.EventHandler(this.presenceComboBox_SelectedIndexChanged);
			// 
			// presenceComboCloseWaitTimer
			// 
			this.presenceComboCloseWaitTimer.Interval = 300;
			this.presenceComboCloseWaitTimer.Tick += new System.EventHandler(this.presenceComboCloseWaitTimer_Tick);
			// 
			// RosterForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.presenceComboBox);
			this.Controls.Add(this.infoLabel);
			this.Controls.Add(this.ownPresenceImage);
			this.KeyPreview = true;
			this.Menu = this.mainMenu;
			this.Name = "RosterForm";
			this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.RosterForm_KeyUp);
			this.Activated += new System.EventHandler(this.RosterForm_Activated);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.RosterForm_KeyDown);
			this.Load += new System.EventHandler(this.RosterForm_Load);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// JIDs whose vCard was asked for through RequestContactInfo; the values are always null.
		/// MessageText renders a vCard as readable text only for these, and HandleMessage removes
		/// the entry after the vCard is shown. Keys compare through JidComparer.
		/// </summary>
		internal Dictionary<Jid, object> InfoRequested = new Dictionary<Jid, object>(JabberConnection.JidComparer);
		/// <summary>
		/// Server time of the last mailbox result. RequestMail sends it as NewerThanTime so later
		/// queries cover only newer mail; it is null until the first result.
		/// </summary>
		private DateTime? lastMailTime = null;
		
		/// <summary>
		/// Notification body: {0} is the sender name, {1} the message text, {2} the open-link text
		/// and {3} the optional avatar cell. The href values reply and open come back as responses
		/// in notification_ResponseSubmitted.
		/// </summary>
		private readonly string notificationHtml = "<html><body><table><tr>{3}<td width='100%'><b>{0}</b>: {1}</td></tr></table><a href='reply'>" + Strings.Get("NotificationReplyText") + "</a>&nbsp;&nbsp;&nbsp;<a href='open'>{2}</a>&nbsp;</div></body></html>";
		/// <summary>
		/// Contacts queued by ScheduleUpdateRoster, without duplicates, and drained by
		/// RosterUpdateScheduled.
		/// </summary>
		private List<Jid> updatedContacts = new List<Jid>();

		/// <summary>
		/// Chat forms keyed by contact Jid. The constructor creates this collection only after
		/// UpdateStatus has already run once, which is why UpdateStatus checks it for null.
		/// </summary>
		public readonly IMFormCollection IMForms;
		/// <summary>
		/// Null while no account JID is configured; InitializeClient disposes the previous
		/// connection and replaces it.
		/// </summary>
		private JabberConnection m_client;
		/// <summary>
		/// Set when an update check or download is started by the program or the menu.
		/// UpdaterStatusChanged then prompts the user once when the result arrives and clears the
		/// flag.
		/// </summary>
		private bool updateCheckRequested;
		/// <summary>
		/// Bytestream host returned by the proxy for outgoing files; once set, SendFile skips the
		/// proxy query.
		/// </summary>
		private StreamHost discoveredStreamHost;
		/// <summary>
		/// Time of the last message sound, used by the MESSAGE_SOUND_MINIMUM_PAUSE throttle.
		/// </summary>
		private DateTime lastSoundTime;
		/// <summary>
		/// Sender of the last notified message; the notification's reply link opens this contact's
		/// chat.
		/// </summary>
		private Jid lastEventContact;
		/// <summary>
		/// One-shot timer, created on first use and re-armed by each ScheduleUpdateRoster call.
		/// </summary>
		private System.Threading.Timer rosterUpdateTimer;
		/// <summary>
		/// 0 on SmartPhone and 1 elsewhere. The roster is pushed out by this amount on each side so
		/// that its border falls outside the form.
		/// </summary>
		private int borderSize;
		#endregion

		#region Constructors

		/// <summary>
		/// The order of these calls matters. InitializeComponentExtra creates the roster and fills
		/// the presence combo before InitializeLanguageStrings relabels it. InitializeClient must
		/// come before UpdateStatus, which reads Client. The updater events are handled by
		/// UpdaterStatusChanged, which marshals itself onto the UI thread.
		/// </summary>
		public RosterForm()
		{
			InitializeComponent();
			InitializeComponentExtra();
			InitializeLanguageStrings();
			InitializeClient();
			UpdateStatus();
			IMForms = new IMFormCollection(this);
			roster.Focus();

			Program.Updater.UpdateFound += UpdaterStatusChanged;
			Program.Updater.DownloadingUpdate += UpdaterStatusChanged;
			Program.Updater.UpdateDownloaded += UpdaterStatusChanged;
		}

		private void RosterForm_Load(object sender, EventArgs e)
		{
			// Posted: under Mono, Load comes before InvokeRequired works, and the connection's
			// status changes from other threads would run on them.
			if (Program.Settings.RestoreStatus) {
				BeginInvoke(new Action<Presence>(SetPresence), Program.Settings.LastPresence ?? new Presence(ShowType.NONE, null));
			}
		}

		/// <summary>
		/// Runs on each UpdateStatus pass that finds the client online. Usage data is considered
		/// only while the sent launch count lags behind the current one, and then only at launches
		/// 1, 4 and 7 and at every tenth launch after that. Error reports go at most once per day.
		/// The update check runs every UPDATE_CHECK_LAUNCH_COUNT launches.
		/// </summary>
		private void CheckErrorsUsageUpdates()
		{
			if (Program.Settings.SendUsageData && !UsageData.IsSending && UsageData.SentLaunchCount < Program.Settings.LaunchCount) {
				int launches = Program.Settings.LaunchCount;
				// Launch 7 passes because 7 < 10 and 7 % 3 == 1. Launch 8 fails both tests. Launch
				// 20 passes because 20 % 10 == 0.
				if (launches % 10 == 0 || launches < 10 && launches % 3 == 1) {
					UsageData.Send();
				}
			}

			if (Program.Settings.SendErrorReports && !Program.ErrorReporter.IsReporting && Program.ErrorReporter.LastReportDate < DateTime.Today) {
				Program.ErrorReporter.Report();
			}

			// Marks the check as program-requested so that UpdaterStatusChanged asks the user when
			// it finds something.
			if (Program.Settings.LaunchCount % UPDATE_CHECK_LAUNCH_COUNT == 0) {
				updateCheckRequested = true;
				Program.Updater.Check();
			}
		}

		#endregion

		#region Destructor

		/// <summary>
		/// Detaches the traffic handlers after disposal, so the connection no longer calls
		/// DisplayConnectingStatus on this form.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null) {
				components.Dispose();
			}

			base.Dispose(disposing);

			if (Client != null) {
				Client.DataSent -= Client_OnData;
				Client.DataReceived -= Client_OnData;
			}
		}

		#endregion

		#region Initialization
		#region Usual extra initialization method

		/// <summary>
		/// Builds the controls that the designer method does not: the roster ListView, the presence
		/// combo items, the image list, the notification and the input panel.
		/// </summary>
		private void InitializeComponentExtra()
		{
			chatsMenu = new MenuItem();
			chatsMenu.Enabled = false;
			
			borderSize = Device.PlatformType == PlatformType.SmartPhone ? 0 : 1;
			roster = new System.Windows.Forms.ListView();
			roster.TabIndex = 0;
			roster.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			roster.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			// The negative offset hides the list's left and top border behind the form edge;
			// ResizeRoster adds 2 * borderSize to the size to match.
			roster.Location = new System.Drawing.Point(- borderSize, presenceComboBox.Bottom - borderSize);
			ColumnHeader header = new ColumnHeader();
			roster.Columns.Add(header);
			roster.TabIndex = 0;
			roster.View = System.Windows.Forms.View.Details;
			roster.ItemActivate += roster_ItemActivate;
			roster.SelectedIndexChanged += roster_SelectedIndexChanged;

			this.Controls.Add(roster);

			// Other code depends on this layout. Index 0 is the offline entry (null presence),
			// followed by the saved custom presences, then available, away and busy. The last item
			// is the plain NewStatus string: NewPresenceSelected treats it as a request for a new
			// status, and InitializeLanguageStrings relabels it by position.
			presenceComboBox.Items.Add(new PresenceListItem(null, false));
			foreach (PresenceListItem pli in Program.Account.SavedPresences) {
				presenceComboBox.Items.Add(pli);
			}
			presenceComboBox.Items.Add(new PresenceListItem(new Presence(ShowType.NONE, null), false));
			presenceComboBox.Items.Add(new PresenceListItem(new Presence(ShowType.away, null), false));
			presenceComboBox.Items.Add(new PresenceListItem(new Presence(ShowType.dnd, null), false));
			presenceComboBox.Items.Add(Strings.Get("NewStatus"));

			InitializeImages();

			try {
				notification = new NotificationEx();
				notification.Clsid = Program.Guid;
				notification.InitialDuration = 0;
				notification.Icon = Properties.Resources.Notification;
				notification.InitialDuration = 10;
				notification.ResponseSubmitted += notification_ResponseSubmitted;

				inputPanel = new Microsoft.WindowsCE.Forms.InputPanel();
				inputPanel.EnabledChanged += inputPanel_EnabledChanged;
			} catch (NotSupportedException) {
				// Notifications not supported by the platform
			}

			this.Resize += RosterForm_Resize;
			showOfflineMenuItem.Checked = Program.Settings.ShowOffline;
			showGroupsMenuItem.Checked = Program.Settings.ShowGroups;
		}

		/// <summary>
		/// Images are added in ImageIndex order, so an enum value such as Away (2) doubles as an
		/// index into this list. Connecting and the later values are not in the list and are loaded
		/// only through GetImage.
		/// </summary>
		private void InitializeImages()
		{
			presenceImageList = new ImageList();
			presenceImageList.ImageSize = ownPresenceImage.Size;
			presenceImageList.Images.Add(GetImage(ImageIndex.Offline));
			presenceImageList.Images.Add(GetImage(ImageIndex.Online));
			presenceImageList.Images.Add(GetImage(ImageIndex.Away));
			presenceImageList.Images.Add(GetImage(ImageIndex.XA));
			presenceImageList.Images.Add(GetImage(ImageIndex.Busy));
			presenceImageList.Images.Add(GetImage(ImageIndex.GroupCollapsed));
			presenceImageList.Images.Add(GetImage(ImageIndex.GroupExpanded));
			presenceImageList.Images.Add(GetImage(ImageIndex.Conference));
			Image groupImage = GetImage(ImageIndex.GroupCollapsed);
			using (Bitmap groupBitmap = new Bitmap(groupImage)) {
				groupBackColor = groupBitmap.GetPixel(0, 0);
			}
			roster.SmallImageList = presenceImageList;
		}

		/// <summary>
		/// Re-reads every visible text from Strings; EditInterfaceSettings calls it again after a
		/// language change.
		/// </summary>
		private void InitializeLanguageStrings()
		{
			this.Text = Strings.Get("WindowTitle");

			generalMenu.Text = Strings.Get("Menu");
			exitMenuItem.Text = Strings.Get("Exit");
			moreMenu.Text = Strings.Get("ToolsMenuText");
			aboutMenuItem.Text = Strings.Get("AboutText");
			feedbackMenuItem.Text = Strings.Get("FeedbackText");
			optionsMenuItem.Text = Strings.Get("OptionsText");
			accountMenuItem.Text = Strings.Get("AccountText");
			chatsMenu.Text = Strings.Get("ChatsMenuText");
			serverMenu.Text = Strings.Get("Server");
			changePasswordMenuItem.Text = Strings.Get("ChangePassword");
			agentsMenuItem.Text = Strings.Get("AgentsText");
			showOfflineMenuItem.Text = Strings.Get("ShowOffline");
			showGroupsMenuItem.Text = Strings.Get("ShowGroups");
			contactMenu.Text = Strings.Get("Contact");
			newContactMenuItem.Text = rosterNewContactMenuItem.Text = Strings.Get("NewContactText");
			infoMenuItem.Text = rosterInfoMenuItem.Text = Strings.Get("GetInfoText");
			renameMenuItem.Text = rosterRenameMenuItem.Text = Strings.Get("RenameText");
			deleteMenuItem.Text = rosterDeleteMenuItem.Text = Strings.Get("DeleteContact");
			transportLogOnMenuItem.Text = rosterTransportLogOnMenuItem.Text = Strings.Get("LogOn");
			transportLogOffMenuItem.Text = rosterTransportLogOffMenuItem.Text = Strings.Get("LogOff");
			commandsMenuItem.Text = rosterCommandsMenuItem.Text = Strings.Get("Commands");
			conferenceModeMenuItem.Text = rosterConferenceModeMenuItem.Text = Strings.Get("Conference");
			if (notification != null) {
				notification.Caption = Strings.Get("WindowTitle");
			}
			UpdaterStatusChanged();

			// Each combo item is assigned to itself so the combo refreshes its displayed text in
			// the new language. suppressPresenceUpdate keeps the resulting selection events from
			// changing presence, and the saved index restores the selection.
			suppressPresenceUpdate = true;
			int presenceSelectedIndex = presenceComboBox.SelectedIndex;
			for (int j = 0; j < presenceComboBox.Items.Count - 1; j++) {
				presenceComboBox.Items[j] = presenceComboBox.Items[j];
			}
			// The last item is a plain string, so it is replaced outright with the localized text.
			presenceComboBox.Items[presenceComboBox.Items.Count - 1] = Strings.Get("NewStatus");
			presenceComboBox.SelectedIndex = presenceSelectedIndex;
			suppressPresenceUpdate = false;
		}

		/// <summary>
		/// Hides any pending notification and refits the roster whenever this window comes to the
		/// front.
		/// </summary>
		private void RosterForm_Activated(object sender, EventArgs e)
		{
			if (notification != null) {
				notification.Visible = false;
			}
			ResizeRoster();
		}
		#endregion

		#region Client initialization

		/// <summary>
		/// Builds a fresh connection from Program.Account, or clears it when no JID is set. The
		/// connect server is the account's own override, else a known server for the JID's domain,
		/// else null. PresenceComparer is rebuilt because it captures the Client present at its
		/// construction.
		/// </summary>
		private void InitializeClient()
		{
			if (!string.IsNullOrEmpty(Program.Account.JidString)) {
				String serverString = Program.Account.ConnectServerName;
				if (string.IsNullOrEmpty(serverString)) {
					if (Program.KnownServers.ContainsKey(Program.Account.Jid.Server)) {
						serverString = Program.KnownServers[Program.Account.Jid.Server];
					}
				}

				if (m_client != null) {
					m_client.Dispose();
				}

				m_client = new JabberConnection();

				Client.Username = Program.Account.Jid.User;
				Client.Server = Program.Account.Jid.Server;
				Client.RegisterAccount = Program.Account.RegisterThis;
				Client.ConnectServer = string.IsNullOrEmpty(serverString) ? null : serverString;
				Client.Port = Program.Account.ConnectPort;
				Client.Password = Program.Account.Password;
				Client.Resource = Program.Account.Resource;
				Client.Priority = Program.Account.Priority;
				Client.AutoReconnect = true;

				Client.ConnectionStatusChanged += new EventHandler(Client_ConnectionStatusChanged);
				Client.OnAuthError += Client_AuthenticationFailure;

				Client.ContactUpdated += Client_ContactUpdated;
				Client.MessageReceived += new EventHandler<MessageEventArgs>(Client_MessageReceived);
				Client.DataSent += new EventHandler(Client_OnData);
				Client.DataReceived += new EventHandler(Client_OnData);

				// Keep-alive is switched on only for a positive interval; the assignment inside
				// the condition sets KeepAlive to the result of that test.
				if ((Client.KeepAlive = Program.Account.KeepAliveInterval > 0)) {
					Client.KeepAliveInterval = Program.Account.KeepAliveInterval;
				}

				SetXmlLogFileName();
				PresenceComparer = new ContactPresenceComparer(this);
			} else {
				if (m_client != null) {
					m_client.Dispose();
				}
				m_client = null;
				PresenceComparer = null;
			}
		}

		/// <summary>
		/// Points the XML log at a file in the personal folder when SaveXmlLog is on, and clears it
		/// otherwise. It runs when the client is created and after the options change.
		/// </summary>
		private void SetXmlLogFileName()
		{
			if (Client != null) {
				if (Program.Settings.SaveXmlLog) {
					Client.XmlLogFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "nhim log.xml");
				} else {
					Client.XmlLogFileName = null;
				}
			}
		}

		private void Client_ContactUpdated(object sender, ContactEventArgs e)
		{
			HandleContactUpdated(e.Contact);
		}

		/// <summary>
		/// Marshals to the UI thread with a blocking Invoke. An ObjectDisposedException raised
		/// during that call, as when the form is already gone, is swallowed.
		/// </summary>
		private void HandleContactUpdated(Jid contact)
		{
			if (InvokeRequired)
				try {
					Invoke(new Action<Jid>(HandleContactUpdated), new object[]{ contact });
				} catch (ObjectDisposedException) {
				}
			else {
				UpdateRosterItem(contact);
				IMForms.UpdateContact(contact);
			}
		}

		/// <summary>
		/// Drops presence to offline on the UI thread, then offers to open the account editor;
		/// EditAccount posts itself to the UI thread when needed.
		/// </summary>
		private void Client_AuthenticationFailure(object sender, Element e)
		{
			Invoke(new Action<Presence>(SetPresence), new object[]{ null });
			if (MessageBox.Show(Strings.Get("AuthFailurePrompt"), Strings.Get("WindowTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button1) == DialogResult.Yes) {
				EditAccount();
			}
		}

		#endregion

		#region Displaying connection status info

		/// <summary>
		/// Below 1024 the raw count is shown; otherwise kilobytes with at most one decimal, e.g.
		/// 1536 gives 1.5K and 2048 gives 2K.
		/// </summary>
		private static string FormatBytes(long bytes)
		{
			if (bytes < 1024)
				return bytes.ToString();
			else
				return string.Format("{0:#.#}K", bytes / 1024.0);
		}
		/// <summary>
		/// Total bytes sent and received during the current connection attempt; reset when the
		/// status enters Network or Connecting.
		/// </summary>
		long connectingBytes = 0;
		private void Client_OnData(object sender, EventArgs e)
		{
			connectingBytes = Client.BytesReceived + Client.BytesSent;
			DisplayConnectingStatus();
		}

		/// <summary>
		/// Shows the current connecting step and a progress line. Progress is connectingBytes
		/// scaled against Account.ConnectionBytes, the byte total recorded on the last transition
		/// to Online. For example, 600 of 1200 bytes gives 600 * 30 / 1200 = 15 dots.
		/// </summary>
		private void DisplayConnectingStatus()
		{
			if (InvokeRequired) {
				BeginInvoke(new MethodInvoker(DisplayConnectingStatus));
				return;
			}
			if (Client != null && Client.IsConnecting) {
				infoLabel.Text = string.Format("{0}\n{1}", ConnectingString(Client.ConnectionStatus), ProgressString(connectingBytes * DOTS_IN_LINE / Program.Account.ConnectionBytes, DOTS_IN_LINE));
			}
		}

		/// <summary>
		/// Draws total + 1 characters, with the bar marker after the progress dots. Progress wraps
		/// modulo total, so 35 of 30 shows 5 dots, the bar, then 25 dots.
		/// </summary>
		private static string ProgressString(long progress, long total)
		{
			progress %= total;
			return new string('.', (int)progress) + '|' + new string('.', (int)(total - progress));
		}

		#endregion
		#endregion

		/// <summary>
		/// Status from the previous event, used to detect the transition into Online.
		/// </summary>
		ConnectionStatus previousStatus;

		/// <summary>
		/// Posted to the UI thread. On entering Online with mail notification on, this connection's
		/// byte count becomes the reference for the next progress line, and a mail query is sent.
		/// </summary>
		private void Client_ConnectionStatusChanged(object sender, EventArgs e)
		{
			if (InvokeRequired) {
				BeginInvoke(new EventHandler(Client_ConnectionStatusChanged), sender, e);
				return;
			}

			if (Client.ConnectionStatus == ConnectionStatus.Online && previousStatus != ConnectionStatus.Online && Program.Account.NewMailNotification) {
				Program.Account.ConnectionBytes = Client.BytesSent + Client.BytesReceived;
				RequestMail();
			} else if (Client.ConnectionStatus == ConnectionStatus.Network || Client.ConnectionStatus == ConnectionStatus.Connecting) {
				connectingBytes = 0;
			}
			previousStatus = Client.ConnectionStatus;

			UpdateStatus();
			IMForms.UpdateAllContactInfoPresence();
		}

		private void UpdaterStatusChanged(object sender, EventArgs e)
		{
			UpdaterStatusChanged();
		}
		/// <summary>
		/// The checks run in priority order: no version known yet, no newer version, downloading,
		/// downloaded, or found but not yet downloaded. The prompts fire only while
		/// updateCheckRequested is set and they clear it, so each request asks only once.
		/// </summary>
		private void UpdaterStatusChanged()
		{
			if (InvokeRequired) {
				BeginInvoke(new MethodInvoker(UpdaterStatusChanged));
				return;
			}
			if (Program.Updater.LatestVersion == null) {
				updateCheckMenuItem.Text = Strings.Get("CheckForUpdate");
			} else if (!Program.Updater.IsUpdateAvailable) {
				updateCheckMenuItem.Text = Strings.Get("NoNewUpdate");
			} else if (Program.Updater.IsDownloading) {
				updateCheckMenuItem.Text = string.Format(Strings.Get("DownloadingUpdate"), FormatBytes(Program.Updater.BytesDownloaded), FormatBytes(Program.Updater.LatestUpdateFileSize));
			} else if (Program.Updater.IsUpdateDownloaded) {
				updateCheckMenuItem.Text = string.Format(Strings.Get("InstallUpdate"), Program.Updater.LatestVersion);
				if (updateCheckRequested) {
					updateCheckRequested = false;
					AskInstallUpdate();
				}
			} else {
				updateCheckMenuItem.Text = string.Format(Strings.Get("UpdateFound"), Program.Updater.LatestVersion);
				if (updateCheckRequested) {
					updateCheckRequested = false;
					AskDownloadUpdate();
				}
			}
		}

		/// <summary>
		/// Uses the same state order as UpdaterStatusChanged: start a check, offer to cancel a
		/// running download, offer to install, or offer to download.
		/// </summary>
		private void updateCheckMenuItem_Click(object sender, EventArgs e)
		{
			if (Program.Updater.LatestVersion == null || !Program.Updater.IsUpdateAvailable) {
				updateCheckRequested = true;
				Program.Updater.Check();
			} else if (Program.Updater.IsDownloading) {
				DialogResult result = MessageBox.Show(Strings.Get("ConfirmCancelDownloadingUpdate"), this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
				if (result == DialogResult.Yes) {
					Program.Updater.CancelDownload();
				}
			} else if (Program.Updater.IsUpdateDownloaded) {
				AskInstallUpdate();
			} else {
				AskDownloadUpdate();
			}
		}

		private void AskInstallUpdate()
		{
			DialogResult result = MessageBox.Show(Strings.Get("ConfirmInstallUpdate"), this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
			if (result == DialogResult.Yes) {
				Program.Updater.Install();
			}
		}

		/// <summary>
		/// Sets updateCheckRequested again so the install prompt appears when the download
		/// finishes.
		/// </summary>
		private void AskDownloadUpdate()
		{
			DialogResult result = MessageBox.Show(string.Format(Strings.Get("ConfirmDownloadUpdate"), Program.Updater.LatestVersion), this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
			if (result == DialogResult.Yes) {
				updateCheckRequested = true;
				Program.Updater.Download();
			}
		}

		/// <summary>
		/// Central refresh, posted to the UI thread. It picks the own-presence icon and lays out
		/// the top row. It then shows either the online layout (chats menu, roster, enabled contact
		/// actions) or the offline/connecting layout (connect or cancel key, progress label). It
		/// runs from SetPresence, connection status changes and settings changes.
		/// </summary>
		private void UpdateStatus()
		{
			if (InvokeRequired) {
				BeginInvoke(new MethodInvoker(UpdateStatus));
				return;
			}

			if (Client == null) {
				ownPresenceImage.Image = GetImage(ImageIndex.Offline);
			} else if (Client.IsConnecting) {
				ownPresenceImage.Image = GetImage(ImageIndex.Connecting);
			} else {
				ownPresenceImage.Image = GetImage(PresenceImageIndex(Client.Presence));
			}
			// The combo starts after the icon with a gap equal to the icon's left margin: an icon
			// at 3 with width 16 puts the combo's left edge at 22.
			ownPresenceImage.Width = ownPresenceImage.Image.Width;
			presenceComboBox.Left = ownPresenceImage.Right + ownPresenceImage.Left;
			infoLabel.Width = this.Width - infoLabel.Left;
			presenceComboBox.Width = this.Width - presenceComboBox.Left;

			if (Client != null && Client.Presence != null && !Client.IsConnecting) {
				// The menu is detached before its items change and reattached afterwards.
				Menu = null;
				mainMenu.MenuItems.Clear();
				mainMenu.MenuItems.Add(chatsMenu);
				mainMenu.MenuItems.Add(generalMenu);
				Menu = mainMenu;

				roster.Visible = true;
				infoLabel.Visible = false;

				UpdateContactMenus(true);
				
				if (IsActive && !(roster.Focused || presenceComboBox.Focused)) {
					roster.Focus();
				}
				// The timer ticks every 10 seconds to reset the system idle timer; it is on while
				// online, and in the other branch only while connecting.
				preventStandbyTimer.Enabled = true;

				// Registration is requested only once: after the first time online, the flag is
				// cleared and saved, so later logins do not register again.
				if (Program.Account.RegisterThis) {
					Program.Account.RegisterThis = false;
					Program.SaveSettings();
				}

				CheckErrorsUsageUpdates();
				DiscoverProxy();
			} else {
				connectCancelSetupMenuItem.Text = (Client != null && Client.IsConnecting) ? Strings.Get("Cancel") : Strings.Get("Connect");
				preventStandbyTimer.Enabled = Client != null && Client.IsConnecting;

				Menu = null;
				mainMenu.MenuItems.Clear();
				mainMenu.MenuItems.Add(connectCancelSetupMenuItem);
				mainMenu.MenuItems.Add(generalMenu);
				Menu = mainMenu;

				roster.Items.Clear();
				roster.Visible = false;
				if (Client != null && Client.IsConnecting) {
					infoLabel.Visible = true;
					DisplayConnectingStatus();
				} else {
					infoLabel.Visible = false;
				}
				UpdateContactMenus(false);
			}

			UpdateWholeRoster();
			if (IMForms != null) {
				IMForms.UpdateAllContactInfoPresence();
			}
		}

		/// <summary>
		/// Runs only when auto-discovery is on and no proxy is set. It asks the own server for its
		/// items, and the callbacks then probe them one at a time.
		/// </summary>
		private void DiscoverProxy()
		{
			if (Program.Account.AutoDiscoverProxy && Program.Account.ProxyJid == null) {
				Client.DiscoManager.DiscoverItems(new Jid(Client.MyJID.Server), OnProxyListReceived);
			}
		}

		/// <summary>
		/// Collects item JIDs from a successful disco items result; an error or an empty result
		/// ends discovery. Entries whose bare JID starts with "proxy" are moved toward the front so
		/// that they are probed first.
		/// </summary>
		private void OnProxyListReceived(object sender, IQ iq, object data)
		{
			List<Jid> jids = new List<Jid>();

			if (iq.Type == IqType.result) {
				Element query = iq.Query;
				if (query != null && query is DiscoItems) {
					DiscoItems items = (DiscoItems)query;
					foreach (DiscoItem item in items.GetDiscoItems()) {
						if (item.Jid != null) {
							jids.Add(item.Jid);
						}
					}
				}
			}

			if (jids.Count == 0) {
				return;
			}

			for (int i = 0; i < jids.Count; i++) {
				Jid jid = jids[i];
				if (jid.Bare.StartsWith("proxy")) {
					jids.RemoveAt(i);
					jids.Insert(0, jid);
				}
			}

			CheckProxyAgents(jids);
		}

		/// <summary>
		/// Probes only agents[0]; OnProxyAgentChecked continues with the rest of the same list.
		/// </summary>
		private void CheckProxyAgents(IList<Jid> agents)
		{
			Client.DiscoManager.DiscoverInformation(agents[0], OnProxyAgentChecked, agents);
		}

		/// <summary>
		/// The first agent reporting identity category proxy with type bytestreams is saved as the
		/// account proxy, which ends the chain. Otherwise that agent is dropped and the next one is
		/// probed, until the list is empty.
		/// </summary>
		private void OnProxyAgentChecked(object sender, IQ iq, object data)
		{
			IList<Jid> jids = (IList<Jid>)data;
			Jid jid = jids[0];

			if (iq.Type == IqType.result && iq.Query is DiscoInfo) {
				DiscoInfo info = (DiscoInfo)iq.Query;

				DiscoIdentity[] identities = info.GetIdentities();
				foreach (DiscoIdentity di in identities) {
					if (di.Category == "proxy" && di.Type == "bytestreams") {
						Program.Account.ProxyJid = jid;
						Program.Account.ProxyDiscovered = true;
						return;
					}
				}
			}

			jids.RemoveAt(0);
			if (jids.Count > 0) {
				CheckProxyAgents(jids);
			}
		}

		/// <summary>
		/// Callback for QueryStreamHost; it receives the first stream host or null.
		/// </summary>
		private delegate void OnStreamHost(StreamHost host, object data);

		/// <summary>
		/// Asks the proxy for its stream host, passing the callback and the caller's data together
		/// as the IQ state.
		/// </summary>
		private void QueryStreamHost(Jid proxy, OnStreamHost result, object data)
		{
			ByteStreamIq stream = new ByteStreamIq(IqType.get, proxy);
			Client.IqGrabber.SendIq(stream, OnProxyQueryResult, new KeyValuePair<OnStreamHost, object>(result, data));
		}

		/// <summary>
		/// On an error result the callback receives null. A result with no bytestream query, or
		/// with no hosts, returns without calling the callback at all.
		/// </summary>
		private static void OnProxyQueryResult(object sender, IQ iq, object data)
		{
			KeyValuePair<OnStreamHost, object> kvp = (KeyValuePair<OnStreamHost, object>)data;
			OnStreamHost result = kvp.Key;
			object origData = kvp.Value;

			if (iq.Type == IqType.result) {
				ByteStream stream = iq.Query as ByteStream;
				if (stream == null) {
					return;
				}
				StreamHost[] hosts = stream.GetStreamHosts();
				if (hosts.Length == 0) {
					return;
				}
				result(hosts[0], origData);
			} else {
				result(null, origData);
			}
		}

		/// <summary>
		/// Values 0 to 7 match the order of presenceImageList. FreeForChat is set to 1, sharing
		/// Online's value, so Away continues at 2.
		/// </summary>
		public enum ImageIndex
		{
			Offline,
			Online,
			FreeForChat = 1,
			Away,
			XA,
			Busy,
			GroupCollapsed,
			GroupExpanded,
			Conference,
			Connecting,
			Typing,
			Paused,
			SmallConference
		}

		/// <summary>
		/// Loads the resource named after the enum value followed by the icon height rounded down
		/// to a multiple of 16; for example, Away at height 16 reads Away16. Any failure returns
		/// null.
		/// </summary>
		public Image GetImage(ImageIndex index)
		{
			try {
				int height = FixImageHeight(ownPresenceImage.Height);
				return (Image)resourceMan.GetObject(string.Format("{0}{1}", index, height), null);
			} catch {
				return null;
			}
		}
		/// <summary>
		/// Integer division rounds down: 20 becomes 16, 40 becomes 32, and anything below 16
		/// becomes 0.
		/// </summary>
		private static int FixImageHeight(int height)
		{
			return height / 16 * 16;
		}

		/// <summary>
		/// Converts connection status to a string suitable for status bar.
		/// </summary>
		private static string ConnectingString(ConnectionStatus status)
		{
			// Any other status throws, so its only caller, DisplayConnectingStatus, calls it only
			// while IsConnecting.
			switch (status) {
				case ConnectionStatus.Network:
					return Strings.Get("NetworkLogon");
				case ConnectionStatus.Connecting:
					return Strings.Get("Connecting");
				case ConnectionStatus.LoggingIn:
					return Strings.Get("LoggingIn");
				default:
					throw new ArgumentException("ConnectingString is not valid for this status", "status");
			}
		}

		/// <summary>
		/// Online actions need a connection. Per-contact actions also need a selected contact, and
		/// log on/off additionally need that contact to be a transport. The conference checkmark
		/// reflects the selection whatever the connection state.
		/// </summary>
		private void UpdateContactMenus(bool enableOnlineActions)
		{
			contactMenu.Enabled = newContactMenuItem.Enabled = rosterNewContactMenuItem.Enabled = serverMenu.Enabled = enableOnlineActions;
			renameMenuItem.Enabled = rosterRenameMenuItem.Enabled = deleteMenuItem.Enabled = rosterDeleteMenuItem.Enabled = infoMenuItem.Enabled = rosterInfoMenuItem.Enabled = commandsMenuItem.Enabled = rosterCommandsMenuItem.Enabled = conferenceModeMenuItem.Enabled = rosterConferenceModeMenuItem.Enabled = enableOnlineActions && SelectedContact != null;
			transportLogOnMenuItem.Enabled = transportLogOffMenuItem.Enabled = rosterTransportLogOnMenuItem.Enabled = rosterTransportLogOffMenuItem.Enabled = enableOnlineActions && SelectedContact != null && IsTransport(SelectedContact);
			conferenceModeMenuItem.Checked = rosterConferenceModeMenuItem.Checked = SelectedContact != null && Program.Account.IsConference(SelectedContact);
		}

		#region Incoming/outgoing message handling

		private void Client_MessageReceived(object sender, MessageEventArgs e)
		{
			HandleMessage(e.Message);
		}

		/// <summary>
		/// Runs on the UI thread, reached through a blocking Invoke from other threads. The steps
		/// run in this order: file transfer bookkeeping, mail handling, roster refresh for
		/// presences and vCards, then routing to the contact's chat form. Packets that are not
		/// important only reach a chat form that is already open.
		/// </summary>
		internal void HandleMessage(XmppPacket message)
		{
			if (InvokeRequired) {
				Invoke(new Action<XmppPacket>(HandleMessage), new object[]{ message });
				return;
			}

			// An incoming offer is registered with a null path, because only outgoing transfers
			// have a local file.
			if (FileTransfer.IsTransferOffer(message)) {
				FileTransfer file = new FileTransfer((IQ)message);
				file.Success += file_Success;
				FileTransfers[file] = null;
			}
			// An accept from someone other than this account starts the upload, posted so that it
			// runs after this handler returns.
			foreach (FileTransfer fileTransfer in FileTransfers.Keys) {
				if (fileTransfer.IsAccept(message) && !JabberConnection.JidComparer.Equals(message.From, Client.MyJID)) {
					fileTransfer.HandleAccept((IQ)message);
					BeginInvoke(new Action<FileTransfer>(SendStream), new object[]{ fileTransfer });
				}
			}
			// A new-mail notice triggers a fresh mailbox query. A mailbox result records its time
			// for the next query and is rebuilt as an IQ from the sender's server and resource
			// without the user part, so it is routed to a chat form keyed by that JID.
			if (message is IQ && Program.Account.NewMailNotification) {
				if (message.SelectSingleElement(typeof(NewMail)) != null) {
					BeginInvoke(new MethodInvoker(RequestMail));
				} else if (message.SelectSingleElement(typeof(Mailbox)) != null) {
					Mailbox mb = (Mailbox)message.SelectSingleElement(typeof(Mailbox));
					lastMailTime = mb.ResultTime;
					message = new IQ(((IQ)message).Type, new Jid(null, message.From.Server, message.From.Resource), message.To);
					message.AddChild(mb);
				}
			}
			if ((message is IQ && ((IQ)message).Vcard != null) || message is Presence) {
				UpdateRosterItem(message.From);
				IMForms.UpdateContact(message.From);
			}

			// Important packets from others open or reuse the sender's chat form, and count as an
			// event when that form is not active. Feedback depends on focus: a sound and
			// activation if the chat or the roster is active; a notification with InitialDuration
			// 0 if another chat form is active; otherwise a notification shown for 10 seconds.
			if (IsImportant(message)) {
				if (!JabberConnection.JidComparer.Equals(message.From, Client.MyJID)) {
					if (!IMForms.ContainsKey(message.From)) {
						IMForms.Add(message.From);
					}
					IMForm form = IMForms[message.From];
					if (!form.IsActive) {
						IMForms.AddEvent(message.From);
					}
					form.HandleMessage(message);

					if (form.IsActive) {
						PlayActiveMessageSound();
						form.ShowAndActivate();
					} else if (IsActive) {
						PlayActiveMessageSound();
						form.ShowAndActivate();
					} else if (IMForms.HasActiveForm) {
						AddNotification(message, false);
					} else {
						AddNotification(message, true);
					}
				}
				// Finished transfers are dropped; the loop breaks at once because removing an
				// entry changes the key collection being enumerated.
				foreach (FileTransfer fileTransfer in FileTransfers.Keys) {
					if (fileTransfer.IsReject(message) || fileTransfer.IsFailure(message) || fileTransfer.IsSuccess(message)) {
						FileTransfers.Remove(fileTransfer);
						break;
					}
				}
				// The entry is removed only after the packet has been judged important through
				// MessageText, so one explicit request yields one displayed vCard; later
				// unrequested vCards only refresh the roster.
				if (message is IQ && ((IQ)message).Vcard != null && InfoRequested.ContainsKey(message.From)) {
					InfoRequested.Remove(message.From);
				}
			} else {
				if (IMForms.ContainsKey(message.From)) {
					IMForms[message.From].HandleMessage(message);
				}
			}
		}

		/// <summary>
		/// Asks the account's bare JID for the mailbox, limited to mail newer than lastMailTime
		/// once a result has been seen.
		/// </summary>
		private void RequestMail()
		{
			Query query = new Query();
			if (lastMailTime != null) {
				query.NewerThanTime = lastMailTime.Value;
			}
			IQ iq = new IQ(IqType.get, Client.MyJID, new Jid(Client.MyJID.Bare));
			iq.GenerateId();
			iq.AddChild(query);
			Client.Send(iq);
		}

		/// <summary>
		/// Throttled by MESSAGE_SOUND_MINIMUM_PAUSE. On SmartPhone it plays the default
		/// notification wave, or "Default" when none is set; on other platforms it shows an empty
		/// notification for 50 ms and hides it again.
		/// </summary>
		private void PlayActiveMessageSound()
		{
			if (DateTime.Now.Subtract(lastSoundTime).TotalSeconds > MESSAGE_SOUND_MINIMUM_PAUSE) {
				if (Device.PlatformType == PlatformType.SmartPhone) {
					Sound.Play(NotificationClass.Default.WaveFile ?? "Default");
				} else {
					NotificationEx notification = new NotificationEx();
					notification.Clsid = Program.Guid;
					notification.InitialDuration = 0;
					notification.Text = string.Empty;
					notification.Caption = string.Empty;
					notification.Icon = null;
					notification.Visible = true;
					Thread.Sleep(50);
					notification.Visible = false;
				}
				lastSoundTime = DateTime.Now;
			}
		}

		/// <summary>
		/// A message without a body is not important; any other packet is important exactly when
		/// MessageText produces text for it.
		/// </summary>
		private bool IsImportant(XmppPacket message)
		{
			if (message is Message && ((Message)message).Body == null) {
				return false;
			}
			if (MessageText(message) == null) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Builds the text shown to the user for a packet, or null when there is nothing to show.
		/// Messages give "Subject: body" or either part alone. Subscription presences give a fixed
		/// phrase. vCards listed in InfoRequested give a field list. Mailbox results with matches
		/// give a mail notice. Transfer replies and offers give their status or the file details.
		/// </summary>
		internal string MessageText(XmppPacket msg)
		{
			if (msg is Message) {
				Message message = (Message)msg;
				string result = StringsUtility.FixText(message.Body);
				if (!string.IsNullOrEmpty(message.Subject)) {
					if (result == null) {
						result = StringsUtility.FixText(message.Subject);
					} else {
						result = StringsUtility.FixText(message.Subject) + ": " + result;
					}
				}
				return result;
			}

			if (msg is Presence) {
				switch (((Presence)msg).Type) {
					case PresenceType.subscribe:
						return Strings.Get("AuthorizationRequest");
					case PresenceType.subscribed:
						return Strings.Get("AuthorizationAllow");
					case PresenceType.unsubscribed:
						return Strings.Get("AuthorizationDeny");
					default :
						break;
				}
			}

			if (msg is IQ) {
				IQ iq = (IQ)msg;
				if (iq.Vcard != null) {
					if (!InfoRequested.ContainsKey(iq.From)) {
						return null;
					}
					Vcard info = iq.Vcard;
					StringBuilder sb = new StringBuilder();
					if (!string.IsNullOrEmpty(info.Fullname)) {
						sb.AppendFormat(Strings.Get("FullnameFormat"), StringsUtility.FixText(info.Fullname));
						sb.Append("\r\n");
					}
					if (!string.IsNullOrEmpty(info.Nickname)) {
						sb.AppendFormat(Strings.Get("NicknameFormat"), StringsUtility.FixText(info.Nickname));
						sb.Append("\r\n");
					}
					if (info.Name != null) {
						sb.AppendFormat(Strings.Get("NameFormat"), StringsUtility.FixText(info.Name.Family), StringsUtility.FixText(info.Name.Given), StringsUtility.FixText(info.Name.Middle));
						sb.Append("\r\n");
					}
					// Name, nickname and full name are already formatted above and the photo is
					// binary, so those tags are skipped; every other non-empty element appears as
					// "TAG: value".
					List<string> excludeEntries = new List<string>(new string[]{ "N", "NICKNAME", "FN", "PHOTO" });
					foreach (Node child in info.ChildNodes) {
						Element element = child as Element;
						if (element != null && !excludeEntries.Contains(element.TagName) && element.Value.Trim().Length != 0) {
							sb.AppendFormat("{0}: {1}{2}", element.TagName, StringsUtility.FixText(element.Value), "\r\n");
						}
					}
					return sb.ToString();
				} else if (iq.SelectSingleElement(typeof(Mailbox)) != null) {
					Mailbox mb = (Mailbox)iq.SelectSingleElement(typeof(Mailbox));
					if (mb.TotalMatched > 0) {
						return string.Format(Strings.Get(mb.TotalEstimate ? "NewMailArrivedEstimate" : "NewMailArrived"), mb.TotalMatched, mb.Uri);
					}
					return null;
				} else {
					foreach (FileTransfer fileTransfer in FileTransfers.Keys) {
						if (fileTransfer.IsAccept(msg)) {
							return Strings.Get("FileAccepted");
						} else if (fileTransfer.IsReject(msg)) {
							return Strings.Get("FileRejected");
						} else if (fileTransfer.IsFailure(msg)) {
							return Strings.Get("FileFailed");
						} else if (fileTransfer.IsSuccess(msg)) {
							return Strings.Get("FileSucceeded");
						}
					}
				}
			}

			// The offer text is the file name and its formatted size, plus the description on a
			// new line when present. Both come from the matching entry that HandleMessage
			// registered.
			if (FileTransfer.IsTransferOffer(msg)) {
				FileTransfer transfer = null;
				foreach (FileTransfer ft in FileTransfers.Keys) {
					if (ft.IsOffer(msg)) {
						transfer = ft;
					}
				}
				StringBuilder sb = new StringBuilder();
				sb.AppendFormat("{0} {1}", StringsUtility.FixText(transfer.File.Name), FormatBytes(transfer.File.Size));
				if (!string.IsNullOrEmpty(transfer.File.Description)) {
					sb.AppendFormat("{1}{0}", StringsUtility.FixText(transfer.File.Description), "\r\n");
				}
				return sb.ToString();
			}
			return null;
		}

		/// <summary>
		/// On SmartPhone there is no notification: the chat form is opened with a sound. Elsewhere
		/// the HTML notification holds the sender name, the text truncated to 100 characters with
		/// "...", and an avatar scaled by its longer side to 40 pixels; for example, an 80 by 60
		/// image gets width='40'.
		/// </summary>
		private void AddNotification(XmppPacket message, bool show)
		{
			if (Device.PlatformType == PlatformType.SmartPhone) {
				if (!IMForms.ContainsKey(message.From)) {
					IMForms.Add(message.From);
				}
				IMForms[message.From].ShowAndActivate();
				PlayActiveMessageSound();
			} else {
				string avatarFileName = null;
				string adjustedDimension = null;
				Image avatar = (Client.Contacts[message.From].Image);
				if (avatar != null) {
					avatarFileName = Client.Contacts[message.From].ImageFileName;
					adjustedDimension = avatar.Width > avatar.Height ? "width" : "height";
					avatarFileName = avatarFileName.Replace("\\", "/");
				}

				string messageText = MessageText(message);
				if (messageText == null) {
					return;
				}
				messageText = StringsUtility.TruncateString(messageText, 100, "...");

				// With EventCount 1 the link offers to open the roster; with EventCount 3 it
				// reports 2 more events.
				notification.Text = string.Format(notificationHtml, StringsUtility.EscapeHtml(Client.Contacts[message.From].Name), StringsUtility.EscapeHtml(messageText), EventCount == 1 ? Strings.Get("NotificationOpenRosterText") : string.Format(Strings.Get("NotificationMoreEventsText"), EventCount - 1), avatarFileName == null ? string.Empty : string.Format(notificationAvatarHtml, avatarFileName, adjustedDimension, 40));
				notification.InitialDuration = show ? 10 : 0;
				notification.Visible = true;
			}
			lastEventContact = message.From;
		}

		/// <summary>
		/// Hides the notification once no chat has a pending event.
		/// </summary>
		internal void DismissEvents(Jid contact)
		{
			IMForms.DismissEvents(contact);
			if (EventCount == 0 && notification != null) {
				notification.Visible = false;
			}
		}

		/// <summary>
		/// Number of checked items in chatsMenu, which is how pending events are counted here.
		/// </summary>
		private int EventCount
		{
			get
			{
				int result = 0;
				foreach (MenuItem item in chatsMenu.MenuItems) {
					if (item.Checked) {
						result++;
					}
				}
				return result;
			}
		}

		#endregion

		/// <summary>
		/// The responses are the href values from notificationHtml: open brings the roster forward,
		/// and reply opens the chat with lastEventContact.
		/// </summary>
		private void notification_ResponseSubmitted(object sender, Microsoft.WindowsCE.Forms.ResponseSubmittedEventArgs e)
		{
			if (notification != null) {
				notification.Visible = false;
			}
			if (e.Response.Equals("open")) {
				this.Activate();
			} else if (e.Response.StartsWith("reply")) {
				IMForm form = IMForms[lastEventContact];
				form.ShowAndActivate();
			}
		}

		#region Properties
		public JabberConnection Client {
			get {
				return m_client;
			}
		}

		public Microsoft.WindowsCE.Forms.InputPanel InputPanel {
			get {
				return inputPanel;
			}
		}
		#endregion

		#region Main menu
		#region Exit menu item
		/// <summary>
		/// Set only by the Exit item. OnClosing cancels every other close attempt, so the window's
		/// close box leaves the program running.
		/// </summary>
		private bool manuallyClosing = false;
		
		private void exitMenuItem_Click(object sender, EventArgs e)
		{
			if (notification != null) {
				notification.Visible = false;
			}
			
			manuallyClosing = true;
			this.Close();
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			if (!manuallyClosing) {
				e.Cancel = true;
			}
			base.OnClosing(e);
		}
		#endregion

		#region About menu item
		private void aboutMenuItem_Click(object sender, EventArgs e)
		{
			using (AboutForm form = new AboutForm()) {
				form.ShowDialog(this);
			}
		}
		#endregion
		#endregion

		#region Roster management

		/// <summary>
		/// Linear search for a contact row that skips group rows and compares through JidComparer.
		/// </summary>
		private ListViewItem FindListItem(Jid contact)
		{
			foreach (ListViewItem item in roster.Items) {
				if (item.Tag is Jid && JabberConnection.JidComparer.Equals((Jid)item.Tag, contact)) {
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// Linear search for a group header row by name.
		/// </summary>
		private ListViewItem FindListItem(string group)
		{
			foreach (ListViewItem item in roster.Items) {
				if (item.Tag is string && object.Equals(item.Tag, group)) {
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// Debounces roster refreshes. Each call queues the contact once and restarts a one-shot
		/// 500 ms timer, so a burst of calls 100 ms apart causes a single refresh 500 ms after the
		/// last one.
		/// </summary>
		public void ScheduleUpdateRoster(Jid contact)
		{
			if (!updatedContacts.Contains(contact)) {
				updatedContacts.Add(contact);
			}
			if (rosterUpdateTimer == null) {
				rosterUpdateTimer = new System.Threading.Timer(RosterUpdateScheduled, null, ROSTER_UPDATE_DELAY, Timeout.Infinite);
			} else {
				rosterUpdateTimer.Change(ROSTER_UPDATE_DELAY, Timeout.Infinite);
			}
		}

		/// <summary>
		/// Runs on the UI thread, posted there when the timer fires on a thread-pool thread. It
		/// handles a snapshot of the queue and removes each contact after updating it.
		/// </summary>
		private void RosterUpdateScheduled(object state)
		{
			if (InvokeRequired) {
				BeginInvoke(new WaitCallback(RosterUpdateScheduled), state);
				return;
			}
			roster.BeginUpdate();
			foreach (Jid contact in updatedContacts.ToArray()) {
				UpdateRosterItem(contact);
				updatedContacts.Remove(contact);
			}
			roster.EndUpdate();
		}

		/// <summary>
		/// Keeps the list in descending order under PresenceComparer. A linear scan finds the first
		/// row the new item does not rank above, and the item is inserted before it.
		/// </summary>
		private void InsertRosterItem(ListViewItem listItem)
		{
			int j = 0;
			while (j < roster.Items.Count && PresenceComparer.Compare(listItem, roster.Items[j]) < 0) {
				j++;
			}
			roster.Items.Insert(j, listItem);
		}

		/// <summary>
		/// Shows, hides or refreshes one contact row, marshalled to the UI thread. A row is shown
		/// when the contact is in the roster and, depending on settings, is online, a transport or
		/// a conference, and is not in a collapsed group. Existing rows are removed and reinserted
		/// to keep the order, a vCard is requested for new rows whose contact has no name, and the
		/// group header is refreshed too. When the row is hidden, the return value may be null or a
		/// row no longer in the list.
		/// </summary>
		public ListViewItem UpdateRosterItem(Jid contact)
		{
			if (InvokeRequired) {
				return (ListViewItem)Invoke(new Converter<Jid, ListViewItem>(UpdateRosterItem), new object[]{ contact });
			}

			bool show = Client.Contacts.Contains(contact);
			Presence contactPresence = null;
			if (show) {
				contactPresence = Client.Contacts[contact].Presence;
				if (!Program.Settings.ShowOffline) {
					show &= contactPresence != null || IsTransport(contact) || Program.Account.IsConference(contact);
				}
				if (Program.Settings.ShowGroups) {
					show &= !(Program.Settings.CollapsedGroups.Contains(Client.Contacts[contact].Group));
				}
			}
			ListViewItem listItem = FindListItem(contact);
			bool newItem = (listItem == null);
			if (!show) {
				if (!newItem) {
					roster.Items.Remove(listItem);
				}
			} else {
				if (newItem) {
					listItem = new ListViewItem();
					listItem.Tag = contact;
					if (!Client.Contacts.HasName(contact)) {
						Client.Contacts.RequestVcard(contact);
					}
				}
				string name = Client.Contacts[contact].Name;
				listItem.ImageIndex = Program.Account.IsConference(contact) ? (int)ImageIndex.Conference : (int)PresenceImageIndex(contactPresence);
				string text = name;
				if (contactPresence != null && !string.IsNullOrEmpty(contactPresence.Status)) {
					text += string.Format(" - {0}", contactPresence.Status);
				}
				listItem.Text = text;
				// Chat menu entries for this contact follow name changes.
				foreach (TaggedMenuItem<IMForm> item in chatsMenu.MenuItems) {
					if (JabberConnection.JidComparer.Equals(item.Tag.Contact, contact)) {
						item.Text = name;
					}
				}
				if (!newItem) {
					roster.Items.Remove(listItem);
				}
				InsertRosterItem(listItem);
			}
			if (Program.Settings.ShowGroups && Client.Contacts.Contains(contact) && Client.Contacts[contact].Group != null) {
				UpdateRosterItem(Client.Contacts[contact].Group);
			}
			return listItem;
		}

		/// <summary>
		/// Group header row. With ShowOffline it is shown when the group has any contact; otherwise
		/// only when at least one contact is online. A text such as "Work (2/5)" means 2 of 5
		/// contacts are online; an empty group name shows the UntitledGroup text.
		/// </summary>
		private ListViewItem UpdateRosterItem(string group)
		{
			if (InvokeRequired) {
				return (ListViewItem)Invoke(new Converter<string, ListViewItem>(UpdateRosterItem), new object[]{ group });
			}

			int total = 0;
			int online = 0;
			foreach (Jid jid in Client.Contacts.GetGroup(group)) {
				total++;
				if (Client.Contacts[jid].Presence != null) {
					online++;
				}
			}
			ListViewItem listItem = FindListItem(group);
			bool newItem = (listItem == null);
			bool show = Program.Settings.ShowOffline ? total > 0 : online > 0;

			if (!show) {
				if (!newItem) {
					roster.Items.Remove(listItem);
				}
			} else {
				if (newItem) {
					listItem = new ListViewItem();
					listItem.Tag = group;
				}
				listItem.Text = string.Format("{0} ({1}/{2})", group == string.Empty ? Strings.Get("UntitledGroup") : group, online, total);
				listItem.BackColor = groupBackColor;
				bool collapsed = Program.Settings.CollapsedGroups.Contains(group);
				listItem.ImageIndex = collapsed ? (int)ImageIndex.GroupCollapsed : (int)ImageIndex.GroupExpanded;
				if (!newItem) {
					roster.Items.Remove(listItem);
				}
				InsertRosterItem(listItem);
			}
			return listItem;
		}

		/// <summary>
		/// Refreshes every contact of a group after it is collapsed or expanded; each contact
		/// update also refreshes the header.
		/// </summary>
		private void UpdateRosterGroup(string group)
		{
			if (InvokeRequired) {
				BeginInvoke(new Action<string>(UpdateRosterGroup), new object[]{ group });
				return;
			}
			roster.BeginUpdate();
			List<Jid> contacts = Client.Contacts.GetGroup(group);
			foreach (Jid contact in contacts) {
				UpdateRosterItem(contact);
			}
			roster.EndUpdate();
		}

		/// <summary>
		/// Full rebuild, posted to the UI thread; when offline, it just clears the list. When
		/// online, it updates every contact and, with groups on, every group. Rows this pass did
		/// not produce, such as contacts no longer in the roster, are removed, and the previous
		/// selection is restored.
		/// </summary>
		public void UpdateWholeRoster()
		{
			if (InvokeRequired) {
				BeginInvoke(new MethodInvoker(UpdateWholeRoster));
				return;
			}
			if (Client == null || Client.Presence == null) {
				roster.Items.Clear();
			} else {
				roster.BeginUpdate();
				object selectedItem = SelectedRosterItem;
				List<ListViewItem> currentItems = new List<ListViewItem>(Client.Contacts.Count);
				Jid[] contacts = Client.Contacts.ToArray();
				ICollection<string> groups = Client.Contacts.Groups;
				foreach (Jid contact in contacts) {
					currentItems.Add(UpdateRosterItem(contact));
				}
				if (Program.Settings.ShowGroups) {
					foreach (string group in groups) {
						currentItems.Add(UpdateRosterItem(group));
					}
				}
				for (int i = 0; i < roster.Items.Count; i++) {
					if (!currentItems.Contains(roster.Items[i])) {
						// The decrement makes the loop re-examine the index that the next row has
						// just moved into.
						roster.Items.RemoveAt(i--);
					}
				}
				SelectedRosterItem = selectedItem;
				roster.EndUpdate();
				GC.Collect();
			}
		}
		#endregion

		/// <summary>
		/// Returns the Tag of the first selected row, either a Jid or a group string. The setter
		/// selects and focuses the rows whose tag matches and clears all others.
		/// </summary>
		public object SelectedRosterItem {
			get {
				if (roster.SelectedIndices.Count == 0) {
					return null;
				}
				return roster.Items[roster.SelectedIndices[0]].Tag;
			}
			set {
				foreach (ListViewItem listItem in roster.Items) {
					listItem.Selected = listItem.Focused = RosterItemEquals(value, listItem.Tag);
				}
			}
		}

		/// <summary>
		/// A Jid never equals a group string, even when their text matches.
		/// </summary>
		private static bool RosterItemEquals(object x, object y)
		{
			if (x is Jid) {
				return y is Jid && x.Equals(y);
			} else {
				if (y is Jid) {
					return false;
				}
				return object.Equals(x, y);
			}
		}

		public Jid SelectedContact {
			get {
				return SelectedRosterItem as Jid;
			}
		}

		public string SelectedGroup {
			get {
				return SelectedRosterItem as string;
			}
		}

		/// <summary>
		/// Own-icon choice for a presence: null means offline, and chat shares the online icon. Any
		/// other show value throws.
		/// </summary>
		public ImageIndex PresenceImageIndex(Presence pres)
		{
			if (pres == null) {
				return ImageIndex.Offline;
			} else {
				switch (pres.Show) {
					case ShowType.NONE:
						return ImageIndex.Online;
					case ShowType.away:
						return ImageIndex.Away;
					case ShowType.chat:
						return ImageIndex.Online;
					case ShowType.dnd:
						return ImageIndex.Busy;
					case ShowType.xa:
						return ImageIndex.XA;
					default:
						throw new ArgumentException("Invalid presence.");
				}
			}
		}

		#region Context menu (about roster item) commands: Get Info, Rename, Delete

		private void infoMenuItem_Click(object sender, EventArgs e)
		{
			if (Client == null) {
				throw new InvalidOperationException("Shouldn't be called when program isn't set up.");
			}

			RequestContactInfo(SelectedContact);
		}

		/// <summary>
		/// Marks the contact in InfoRequested so the coming vCard is shown as a message, then
		/// requests it. A null contact throws.
		/// </summary>
		public void RequestContactInfo(Jid contact)
		{
			if (contact == null) {
				throw new ArgumentNullException("contact", "Contact cannot be null");
			}
			InfoRequested[contact] = null;
			Client.Contacts.RequestVcard(contact);
		}

		private void renameMenuItem_Click(object sender, EventArgs e)
		{
			if (Client == null) {
				throw new InvalidOperationException("Shouldn't be called when program isn't set up.");
			}

			if (SelectedContact == null) {
				throw new InvalidOperationException("Shouldn't be called when nothing is selected.");
			}

			RenameContact(SelectedContact, this);
		}

		/// <summary>
		/// Edits name and group in one dialog whose options are keyed by their prompt texts.
		/// UpdateRosterItem refreshes the row and the new group's header; the old group's header is
		/// refreshed separately because its counts change.
		/// </summary>
		public void RenameContact(Jid contact, Form owner)
		{
			using (LocalizableObjectDisplayForm form = new LocalizableObjectDisplayForm()) {
              string name = Client.Contacts[contact].Name;
              string group = Client.Contacts[contact].Group;
              string newNamePrompt = string.Format(Strings.Get("NewNamePrompt"), name);

              form.Text = this.Text;
              form.AddOption(newNamePrompt, name, typeof(String));
              form.AddOption(Strings.Get("Group"), group, typeof(string));
              if (form.ShowDialog(owner) == DialogResult.OK) {
                  Client.Contacts.Rename(contact, (string)form[newNamePrompt], (string)form[Strings.Get("Group")]);
					UpdateRosterItem(contact);
					if (Program.Settings.ShowGroups) {
						UpdateRosterItem(group);
					}
              }
          }
		}

		/// <summary>
		/// The group is read before removal so that its header can be refreshed afterwards;
		/// UpdateRosterItem then drops the row.
		/// </summary>
		private void deleteMenuItem_Click(object sender, EventArgs e)
		{
			Jid selectedContact = SelectedContact;
			string group = Client.Contacts[selectedContact].Group;
			Client.Contacts.Remove(selectedContact);
			UpdateRosterItem(selectedContact);
			if (Program.Settings.ShowGroups) {
				UpdateRosterItem(group);
			}
		}
		#endregion

		#region File transfer
		/// <summary>
		/// Active transfers, mapped to the local file path for outgoing ones and to null for
		/// incoming offers.
		/// </summary>
		private Dictionary<FileTransfer, string> m_transfers = new Dictionary<FileTransfer, string>();

		public Dictionary<FileTransfer, string> FileTransfers {
			get {
				return m_transfers;
			}
		}

		/// <summary>
		/// Needs either a stream host or a listen port. With neither, it first queries
		/// Program.Account.ProxyJid and resumes through SendFileGotStreamHost. Otherwise it picks a
		/// file, addresses the offer to the contact's last resource, registers the transfer with
		/// its path, sends the offer and shows it in the chat.
		/// </summary>
		internal void SendFile(Jid contact)
		{
			if (discoveredStreamHost == null && Program.Account.IncomingConnectionsPort == 0) {
				QueryStreamHost(Program.Account.ProxyJid, new OnStreamHost(SendFileGotStreamHost), contact);
				return;
			}

			string fileName = GetFileName();
			if (fileName == null) {
				return;
			}

			FileInfo file = new FileInfo(fileName);

			// This changes the Jid object that the caller passed in.
			contact.Resource = Client.Contacts[contact].LastResource;

			FileTransfer fileTransfer = new FileTransfer(Client.MyJID, contact);
			fileTransfer.Proxy = discoveredStreamHost;
			fileTransfer.ListenPort = Program.Account.IncomingConnectionsPort;
			fileTransfer.File = new agsXMPP.protocol.extensions.filetransfer.File(file.Name, file.Length);
			FileTransfers[fileTransfer] = fileName;
			fileTransfer.Success += file_Success;
			if (!IMForms.ContainsKey(contact)) {
				IMForms.Add(contact);
			}
			Client.Send(fileTransfer.Offer);

			IMForms[contact].HandleMessage(fileTransfer.Offer);
		}

		/// <summary>
		/// SmartPhone uses the FileList browser starting at the personal folder; other platforms
		/// use OpenFileDialog. Returns null when the user cancels.
		/// </summary>
		private string GetFileName()
		{
			string fileName = null;
			if (Device.PlatformType == PlatformType.SmartPhone) {
				FileList fileList = new FileList();
				fileList.Text = this.Text;
				fileList.UpText = Strings.Get("Up");
				fileList.CancelText = Strings.Get("Cancel");
				fileList.BrowseText = Strings.Get("Browse");
				fileList.DisplayedDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
				if (fileList.ShowDialog() != DialogResult.Cancel) {
					fileName = fileList.FileName;
				}
			} else {
				using (OpenFileDialog dialog = new OpenFileDialog()) {
					if (dialog.ShowDialog() != DialogResult.Cancel) {
						fileName = dialog.FileName;
					}
				}
			}
			return fileName;
		}

		/// <summary>
		/// Caches the host, even a null one, then continues on the UI thread.
		/// </summary>
		private void SendFileGotStreamHost(StreamHost host, object data)
		{
			discoveredStreamHost = host;
			SendFileGotStreamHost((Jid)data);
		}

		private void SendFileGotStreamHost(Jid contact)
		{
			if (InvokeRequired) {
				Invoke(new Action<Jid>(SendFileGotStreamHost), new object[]{ contact });
				return;
			}

			// With a host found, SendFile is entered again and now passes its first check.
			if (discoveredStreamHost != null) {
				SendFile(contact);
			} else {
				MessageBox.Show(Strings.Get("NoProxyFound"), this.Text);
			}
		}

		/// <summary>
		/// Opens the file at the path recorded by SendFile and hands the stream to the transfer.
		/// </summary>
		private void SendStream(object state)
		{
			FileTransfer ft = (FileTransfer)state;
			string fileName = FileTransfers[ft];
			ft.SendStream(Client, File.OpenRead(fileName));
		}

		/// <summary>
		/// Drops the finished transfer and refreshes the send menu of the chat with the offer's
		/// sender, unless that sender is this account.
		/// </summary>
		public void file_Success(object sender, EventArgs e)
		{
			FileTransfer ft = (FileTransfer)sender;
			FileTransfers.Remove(ft);
			Jid contact = ft.Offer.From;
			if (!JabberConnection.JidComparer.Equals(contact, Client.MyJID)) {
				if (IMForms.ContainsKey(contact)) {
					IMForms[contact].UpdateSendMenu();
				}
			}
		}

		#endregion

		#region Editor methods

		/// <summary>
		/// The context menu is attached only to contact rows; a NotSupportedException from
		/// platforms that reject it is ignored.
		/// </summary>
		private void roster_SelectedIndexChanged(object sender, EventArgs e)
		{
			try {
				roster.ContextMenu = SelectedContact == null ? null : rosterContextMenu;
			} catch (NotSupportedException) {
			}
			UpdateContactMenus(true);
		}

		/// <summary>
		/// Activating a contact opens its chat; activating a group toggles its collapsed state in
		/// settings and refreshes its contacts.
		/// </summary>
		private void roster_ItemActivate(object sender, EventArgs e)
		{
			if (Client == null) {
				throw new InvalidOperationException("Shouldn't be called when program isn't set up.");
			}
			if (SelectedContact != null) {
				Jid contact = SelectedContact;
				if (!IMForms.ContainsKey(contact)) {
					IMForms.Add(contact);
				}
				IMForms[contact].ShowAndActivate();
			} else if (SelectedGroup != null) {
				string group = SelectedGroup;
				if (Program.Settings.CollapsedGroups.Contains(group)) {
					Program.Settings.CollapsedGroups.Remove(group);
				} else {
					Program.Settings.CollapsedGroups.Add(group);
				}
				UpdateRosterGroup(group);
			}
		}

		/// <summary>
		/// Orders roster rows for the descending order that InsertRosterItem keeps: groups run
		/// alphabetically with their header first, then contacts by presence rank, then by name in
		/// ascending order.
		/// </summary>
		public class ContactPresenceComparer : IComparer<ListViewItem>, IComparer<Jid>, IComparer<Presence>
		{
			private readonly JabberConnection m_jabberClient;

			public ContactPresenceComparer(RosterForm form)
			{
				m_jabberClient = form.Client;
			}

			#region IComparer Members

			/// <summary>
			/// Rows of different groups compare by negated group name. Within a group, a header
			/// ranks above any contact, so it comes first.
			/// </summary>
			public int Compare(ListViewItem x, ListViewItem y)
			{
				Jid xj = x.Tag is Jid ? (Jid)x.Tag : null;
				Jid yj = y.Tag is Jid ? (Jid)y.Tag : null;
				string xg = x.Tag is string ? (string)x.Tag : m_jabberClient.Contacts[xj].Group;
				string yg = y.Tag is string ? (string)y.Tag : m_jabberClient.Contacts[yj].Group;
				int gr = Program.Settings.ShowGroups ? -string.Compare(xg, yg) : 0;
				if (gr != 0) {
					return gr;
				}
				if (xj == null) {
					if (yj == null) {
						return 0;
					}
					return 1;
				}
				if (yj == null) {
					return -1;
				}
				return Compare(xj, yj);
			}

			/// <summary>
			/// A higher presence rank wins. Ties compare the names reversed, so that names come out
			/// ascending. For example, Ann available (10) against Bob away (7) gives 3, so Ann is
			/// listed above Bob.
			/// </summary>
			public int Compare(Jid xc, Jid yc)
			{
				int diff;
				if (Program.Settings.ShowGroups) {
					string xcg = m_jabberClient.Contacts[xc].Group;
					string ycg = m_jabberClient.Contacts[yc].Group;
					diff = string.Compare(xcg, ycg);
					if (diff != 0) {
						return diff;
					}
				}
				Presence xp = m_jabberClient.Contacts[xc].Presence;
				Presence yp = m_jabberClient.Contacts[yc].Presence;
				diff = Compare(xp, yp);
				if (diff != 0) {
					return diff;
				}
				string xcn = m_jabberClient.Contacts[xc].Name;
				string ycn = m_jabberClient.Contacts[yc].Name;
				diff = ycn.CompareTo(xcn);
				return diff;
			}

			public int Compare(Presence xp, Presence yp)
			{
				return PresenceToInt(xp) - PresenceToInt(yp);
			}

			/// <summary>
			/// Rank used for ordering: available and chat 10, away 7, extended away 6, busy 3,
			/// offline (null) 0. Any other value throws.
			/// </summary>
			public static int PresenceToInt(Presence p)
			{
				if (p == null) {
					return 0;
				}
				switch (p.Show) {
					case ShowType.NONE:
						return 10;
					case ShowType.away:
						return 7;
					case ShowType.chat:
						return 10;
					case ShowType.dnd:
						return 3;
					case ShowType.xa:
						return 6;
					default:
						throw new ArgumentException("Invalid ShowType in presence.");
				}
			}

			#endregion
		}

		#endregion

		/// <summary>
		/// While the combo is closed, arrow key presses are swallowed so they do not change its
		/// selection, which would change presence.
		/// </summary>
		private void RosterForm_KeyDown(object sender, KeyEventArgs e)
		{
			if (presenceComboBox.Focused) {
				if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Down || e.KeyCode == Keys.Up) {
					if (!presenceComboBox.Dropped) {
						e.Handled = true;
					}
				}
			}
		}

		/// <summary>
		/// Releasing an arrow on the closed combo returns focus to the roster; left or right
		/// elsewhere moves focus to the combo.
		/// </summary>
		private void RosterForm_KeyUp(object sender, KeyEventArgs e)
		{
			if (presenceComboBox.Focused) {
				if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Down || e.KeyCode == Keys.Up) {
					if (!presenceComboBox.Dropped) {
						roster.Focus();
						e.Handled = true;
					}
				}
			} else if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right) {
				presenceComboBox.Focus();
				e.Handled = true;
			}
		}

		private void RosterForm_Resize(object sender, EventArgs e)
		{
			ResizeRoster();
		}

		/// <summary>
		/// With a transport selected, the input starts with "@" and the transport JID so the user
		/// types the user part in front of it. After the contact is added, it is selected and its
		/// chat is opened.
		/// </summary>
		private void newContactMenuItem_Click(object sender, EventArgs e)
		{
			if (Client == null) {
				throw new InvalidOperationException("Shouldn't be called when program isn't set up.");
			}

			using (InputBoxForm inputBox = new InputBoxForm(Strings.Get("NewContactPrompt"))) {
				inputBox.Text = this.Text;
				if (SelectedContact != null && IsTransport(SelectedContact)) {
					inputBox.Value = "@" + SelectedContact.Bare;
				}
				if (inputBox.ShowDialog(this) == DialogResult.OK) {
					Jid contact = new Jid(inputBox.Value);
					Client.Contacts.Add(contact);
					UpdateRosterItem(contact);
					SelectedRosterItem = contact;
					if (!IMForms.ContainsKey(contact)) {
						IMForms.Add(contact);
					}
					IMForms[contact].ShowAndActivate();
				}
			}
		}

		/// <summary>
		/// Set while this code itself changes the combo selection, so
		/// presenceComboBox_SelectedIndexChanged ignores the change and SetPresence does not
		/// re-select.
		/// </summary>
		bool suppressPresenceUpdate;

		/// <summary>
		/// Rebuilt in InitializeClient for the current client; null when there is none.
		/// </summary>
		public ContactPresenceComparer PresenceComparer;

		/// <summary>
		/// Changes a client presence, and displays presence selection and info requestion dialogs if necessary.
		/// </summary>
		/// <param name="presence">Presence to change to.</param>
		private void SetPresence(Presence presence)
		{
			// A null presence means going offline and skips the prompts. Otherwise a missing
			// client opens the account editor, and a missing password is asked for; cancelling
			// either one returns without any change.
			if (presence != null) {
				if (Client == null) {
					EditAccount();
					if (Client == null) {
						return;
					}
				}
				if (string.IsNullOrEmpty(Client.Password)) {
					InputBoxForm form = new InputBoxForm(string.Format(Strings.Get("PasswordPrompt"), Client.MyJID), string.Empty, true);
					form.Text = this.Text;
					if (form.ShowDialog(this) == DialogResult.Cancel) {
						return;
					}
					Client.Password = form.Value;
				}
			}

			// Selects the first combo entry whose show and status match, unless the combo itself
			// triggered this call.
			if (!suppressPresenceUpdate) {
				foreach (object item in presenceComboBox.Items) {
					PresenceListItem listItem = item as PresenceListItem;
					if (listItem != null && PresenceEquals(listItem.Presence, presence)) {
						presenceComboBox.SelectedItem = listItem;
						break;
					}
				}
			}

			Program.Settings.LastPresence = presence;
			if (Client != null) {
				Client.Presence = presence;
			}

			UpdateStatus();
		}

		/// <summary>
		/// Compares show and status only; two nulls count as equal.
		/// </summary>
		private static bool PresenceEquals(Presence x, Presence y)
		{
			if (x == null) {
				return y == null;
			}
			if (y == null) {
				return false;
			}
			return object.Equals(x.Show, y.Show) && object.Equals(x.Status, y.Status);
		}

		private void presenceComboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (suppressPresenceUpdate) {
				return;
			}
			NewPresenceSelected(presenceComboBox.SelectedItem as PresenceListItem);
		}

		/// <summary>
		/// Polls every 300 ms while the dropdown is open, and applies the selection once it has
		/// closed.
		/// </summary>
		private void presenceComboCloseWaitTimer_Tick(object sender, EventArgs e)
		{
			if (!presenceComboBox.Dropped) {
				presenceComboCloseWaitTimer.Enabled = false;
				NewPresenceSelected(presenceComboBox.SelectedItem as PresenceListItem);
			}
		}

		/// <summary>
		/// While the dropdown is open, only the timer is started. A chosen presence is applied and
		/// moved to index 1, right after the offline entry; custom ones also move to the front of
		/// SavedPresences. The offline entry applies a null presence and stays at index 0. The
		/// NewStatus string arrives here as null and opens a dialog; the new custom presence is
		/// saved and selected, and that selection applies it through this method again.
		/// </summary>
		private void NewPresenceSelected(PresenceListItem item)
		{
			if (presenceComboBox.Dropped) {
				presenceComboCloseWaitTimer.Enabled = true;
			} else if (item != null) {
				suppressPresenceUpdate = true;
				SetPresence(item.Presence);
				if (item.Presence != null) {
					if (item.Custom) {
						Program.Account.SavedPresences.Remove(item);
						Program.Account.SavedPresences.Insert(0, item);
					}
					presenceComboBox.Items.Remove(item);
					presenceComboBox.Items.Insert(1, item);
					presenceComboBox.SelectedItem = item;
				}
				suppressPresenceUpdate = false;
			} else {
				LocalizableObjectDisplayForm form = new LocalizableObjectDisplayForm();
				form.Text = this.Text;
				item = new PresenceListItem(new Presence(ShowType.NONE, null), true);
				form.AddOption(Strings.Get("Status"), item.Show, typeof(ShowType?));
				form.AddOption(Strings.Get("StatusMessage"), item.Status, typeof(string));
				if (form.ShowDialog(this) == DialogResult.OK) {
					item.Show = (ShowType?)form[Strings.Get("Status")];
					item.Status = (string)form[Strings.Get("StatusMessage")];
					Program.Account.SavedPresences.Add(item);
					presenceComboBox.Items.Add(item);
					presenceComboBox.SelectedItem = item;
				}
			}
		}

		/// <summary>
		/// While connecting, this item acts as Cancel by going offline; otherwise it connects with
		/// the last presence, or plain available if none is stored.
		/// </summary>
		private void connectCancelSetupMenu_Click(object sender, EventArgs e)
		{
			if (Client != null && Client.IsConnecting) {
				SetPresence(null);
				return;
			}

			SetPresence(Program.Settings.LastPresence ?? new Presence(ShowType.NONE, null));
		}

		private void optionsMenuItem_Click(object sender, EventArgs e)
		{
			EditInterfaceSettings();
		}

		private void accountMenuItem_Click(object sender, EventArgs e)
		{
			EditAccount();
		}

		/// <summary>
		/// Compares the edited settings against a clone of the old ones and applies only what
		/// changed: language, roster filters (when online), message field layout, the logs folder
		/// and the XML log path.
		/// </summary>
		private void EditInterfaceSettings()
		{
			if (InvokeRequired) {
				BeginInvoke(new MethodInvoker(EditInterfaceSettings));
				return;
			}

			InterfaceSettings oldSettings = (InterfaceSettings)Program.Settings.Clone();
			using (OptionsForm form = new OptionsForm(Program.Settings)) {
				if (form.ShowDialog(this) == DialogResult.Cancel) return;
				Program.Settings = (InterfaceSettings)form.Settings;
				Program.SaveSettings();

				if (oldSettings.Language != Program.Settings.Language) {
					Strings.Language = Program.Settings.Language;
					InitializeLanguageStrings();
					UpdateStatus();
					IMForms.InitializeLanguageStrings();
				}
				if (Client != null && Client.Presence != null) {
					if (oldSettings.ShowOffline != Program.Settings.ShowOffline || oldSettings.ShowGroups != Program.Settings.ShowGroups) {
						UpdateWholeRoster();
					}
				}
				if (oldSettings.LargeMessageField != Program.Settings.LargeMessageField) {
					IMForms.DoAllLayout();
				}
				// Turning logs off deletes the folder only when it holds no files, ignoring IO and
				// access errors; turning them on creates it.
				if (oldSettings.SaveLogs && !Program.Settings.SaveLogs) {
					if (Directory.Exists(Program.LogsDirectory)) {
						bool empty = new DirectoryInfo(Program.LogsDirectory).GetFiles().Length == 0;
						if (empty) {
							try {
								Directory.Delete(Program.LogsDirectory);
							} catch (IOException) {
							} catch (UnauthorizedAccessException) {
							}
						}
					}
				} else if (!oldSettings.SaveLogs && Program.Settings.SaveLogs) {
					if (!Directory.Exists(Program.LogsDirectory)) {
						Directory.CreateDirectory(Program.LogsDirectory);
					}
				}
				SetXmlLogFileName();
				showOfflineMenuItem.Checked = Program.Settings.ShowOffline;
				showGroupsMenuItem.Checked = Program.Settings.ShowGroups;
			}
		}

		/// <summary>
		/// After saving, a change in any connection-related field rebuilds the client. When online,
		/// it first goes offline, rebuilds the client, lets pending UI messages run, and then
		/// reapplies the previous presence on the new client.
		/// </summary>
		private void EditAccount()
		{
			if (InvokeRequired) {
				BeginInvoke(new MethodInvoker(EditAccount));
				return;
			}

			AccountSettings oldSettings = (AccountSettings)Program.Account.Clone();
			using (OptionsForm form = new OptionsForm(Program.Account)) {
				if (form.ShowDialog(this) == DialogResult.Cancel) return;
				Program.Account = (AccountSettings)form.Settings;
			}
			Program.SaveSettings();
			if (oldSettings.JidString != Program.Account.JidString || oldSettings.Password != Program.Account.Password || oldSettings.ConnectServer != Program.Account.ConnectServer || oldSettings.Resource != Program.Account.Resource || oldSettings.Priority != Program.Account.Priority || oldSettings.KeepAliveInterval != Program.Account.KeepAliveInterval || oldSettings.NewMailNotification != Program.Account.NewMailNotification) {
				if (Client == null || Client.Presence == null) {
					InitializeClient();
				} else {
					Presence pres = Client.Presence;
					SetPresence(null);
					InitializeClient();
					UpdateStatus();
					Application.DoEvents();
					if (Client != null) {
						SetPresence(pres);
					}
				}
				UpdateStatus();
			}
		}

		private void inputPanel_EnabledChanged(object sender, EventArgs e)
		{
			ResizeRoster();
		}

		/// <summary>
		/// Fills the area below the combo, widened by the hidden border. With ClientSize 240 by
		/// 268, a combo bottom of 22 and a border of 1, the roster is 242 by 248. An open input
		/// panel shortens it by the panel's height. The single column leaves 32 pixels of the list
		/// width free.
		/// </summary>
		private void ResizeRoster()
		{
			roster.Size = new System.Drawing.Size(this.ClientSize.Width + 2 * borderSize, this.ClientSize.Height - presenceComboBox.Bottom + 2 * borderSize);
			if (inputPanel != null) {
				roster.Height = this.ClientRectangle.Bottom - (inputPanel.Enabled ? inputPanel.Bounds.Height : 0) - roster.Top + borderSize;
			}
			roster.Columns[0].Width = roster.ClientSize.Width - 32;
		}

		private void feedbackMenuItem_Click(object sender, EventArgs e)
		{
			Feedback.OpenNewIssuePage();
		}

		/// <summary>
		/// Keeps the device awake while the timer runs, that is, while online or connecting.
		/// </summary>
		private void preventStandbyTimer_Tick(object sender, EventArgs e)
		{
			Device.SystemIdleTimerReset();
		}

		private void agentsMenuItem_Click(object sender, EventArgs e)
		{
			using (AgentsForm form = new AgentsForm(this)) {
				form.ShowDialog(this);
			}
		}

		/// <summary>
		/// Toggles the setting and its checkmark together, then rebuilds the roster.
		/// </summary>
		private void showOfflineMenuItem_Click(object sender, EventArgs e)
		{
			showOfflineMenuItem.Checked = Program.Settings.ShowOffline = !Program.Settings.ShowOffline;
			UpdateWholeRoster();
		}

		/// <summary>
		/// Toggles the setting and its checkmark together, then rebuilds the roster.
		/// </summary>
		private void showGroupsMenuItem_Click(object sender, EventArgs e)
		{
			showGroupsMenuItem.Checked = Program.Settings.ShowGroups = !Program.Settings.ShowGroups;
			UpdateWholeRoster();
		}

		/// <summary>
		/// Toggles conference mode for the selected contact; its row icon and the menu checkmarks
		/// follow.
		/// </summary>
		private void conferenceModeMenuItem_Click(object sender, EventArgs e)
		{
			Program.Account.SetConference(SelectedContact, !Program.Account.IsConference(SelectedContact));
			UpdateRosterItem(SelectedContact);
			UpdateContactMenus(true);
		}

		/// <summary>
		/// The result handlers are attached for this attempt only and removed by whichever of them
		/// fires. The client password changes at once; the account password is copied from it only
		/// on success.
		/// </summary>
		private void changePasswordMenuItem_Click(object sender, EventArgs e)
		{
			InputBoxForm form = new InputBoxForm(string.Format(Strings.Get("NewPasswordPrompt"), Client.MyJID), string.Empty, true);
			form.Text = this.Text;
			if (form.ShowDialog(this) == DialogResult.Cancel) {
				return;
			}
			Client.OnPasswordChanged += Client_OnPasswordChanged;
			Client.OnRegisterError += Client_OnRegisterError;
			Client.ChangePassword(form.Value);
			Client.Password = form.Value;
		}

		private void Client_OnRegisterError(object sender, Element e)
		{
			RemovePasswordChangeHandlers();
			InvokeMessageBox(Strings.Get("PasswordChangeFailure"));
		}

		private void Client_OnPasswordChanged(object sender)
		{
			Program.Account.Password = Client.Password;
			RemovePasswordChangeHandlers();
			InvokeMessageBox(Strings.Get("PasswordChangeSuccess"));
		}

		private void RemovePasswordChangeHandlers()
		{
			Client.OnPasswordChanged -= Client_OnPasswordChanged;
			Client.OnRegisterError -= Client_OnRegisterError;
		}

		/// <summary>
		/// A JID without a user part, meaning a bare service address, counts as a transport.
		/// </summary>
		private static bool IsTransport(Jid jid)
		{
			return jid.User == null;
		}

		/// <summary>
		/// Log on sends the current presence directly to the transport; log off sends it an
		/// unavailable presence.
		/// </summary>
		private void ActivateTransport(Jid jid, bool activate)
		{
			Presence presence;
			if (activate) {
				presence = Client.Presence;
			} else {
				presence = new Presence();
				presence.Type = PresenceType.unavailable;
			}
			presence.From = Client.MyJID;
			presence.To = jid;
			Client.Send(presence);
		}

		private void transportLogOnMenuItem_Click(object sender, EventArgs e)
		{
			ActivateTransport(SelectedContact, true);
		}

		private void transportLogOffMenuItem_Click(object sender, EventArgs e)
		{
			ActivateTransport(SelectedContact, false);
		}

		private void commandsMenuItem_Click(object sender, EventArgs e)
		{
			DiscoverCommands(SelectedContact, this);
		}

		/// <summary>
		/// Asks the contact for the items of its ad-hoc commands node; parentForm owns the dialogs
		/// shown with the answer.
		/// </summary>
		public void DiscoverCommands(Jid contact, Form parentForm)
		{
			Client.DiscoManager.DiscoverItems(contact, "http://jabber.org/protocol/commands", new IqCB(OnCommandsDiscovered), parentForm);
		}

		/// <summary>
		/// On the UI thread, lists each returned item's node and name; activating an item or
		/// pressing OK executes that node on the JID that answered.
		/// </summary>
		private void OnCommandsDiscovered(object sender, IQ iq, object parentForm)
		{
			if (InvokeRequired) {
				Invoke(new IqCB(OnCommandsDiscovered), new object[]{ sender, iq, parentForm });
				return;
			}
			if (iq.Type == IqType.error) {
				MessageBox.Show(Strings.Get("CommandsNotSupported"), this.Text);
				return;
			}
			BrowseForm<string> commandList = new BrowseForm<string>();
			commandList.AddressEnabled = false;
			commandList.Address = iq.From.ToString();
			commandList.Text = this.Text;
			foreach (Element child in iq.Query.SelectElements("item")) {
				commandList.ItemDictionary.Add(child.GetAttribute("node"), child.GetAttribute("name"));
			}
			commandList.ItemActivate += delegate {
				commandList.DialogResult = DialogResult.OK;
			};
			MenuItem cancelMenuItem = new MenuItem();
			cancelMenuItem.Text = Strings.Get("Cancel");
			cancelMenuItem.Click += delegate {
				commandList.DialogResult = DialogResult.Cancel;
			};
			MenuItem okMenuItem = new MenuItem();
			okMenuItem.Text = Strings.Get("OK");
			okMenuItem.Click += delegate {
				commandList.DialogResult = DialogResult.OK;
			};
			commandList.Menu = new MainMenu();
			commandList.Menu.MenuItems.Add(okMenuItem);
			commandList.Menu.MenuItems.Add(cancelMenuItem);
			if (commandList.ShowDialog((Form)parentForm) == DialogResult.OK) {
				ExecuteCommand(iq.From, commandList.SelectedItem, (Form)parentForm);
			}
		}

		/// <summary>
		/// Sends an execute request for the node; the reply goes to OnCommandExecuted along with
		/// the same parent form.
		/// </summary>
		private void ExecuteCommand(Jid contact, string commandNode, Form parentForm)
		{
			IQ iq = new IQ(IqType.set, Client.MyJID, contact);
			iq.GenerateId();
			Command c = new Command(commandNode);
			c.Action = agsXMPP.protocol.extensions.commands.Action.execute;
			iq.AddChild(c);
			Client.IqGrabber.SendIq(iq, OnCommandExecuted, parentForm);
		}

		/// <summary>
		/// A finished or cancelled command shows its note and any result form. An executing command
		/// shows its data form; unless the user cancels, the same command element is sent back with
		/// its status cleared, and the reply comes back through this method.
		/// </summary>
		private void OnCommandExecuted(object sender, IQ iq, object parentForm)
		{
			if (InvokeRequired) {
				Invoke(new IqCB(OnCommandExecuted), new object[]{ sender, iq, parentForm });
				return;
			}
			Command commandResult = iq.SelectSingleElement(typeof(Command)) as Command;
			if (iq.Type == IqType.error) {
				// An error reply shows only its condition name.
				MessageBox.Show(iq.Error.Condition.ToString(), this.Text);
				return;
			}
			switch (commandResult.Status) {
				case Status.NONE:
				case Status.canceled:
				case Status.completed:
					if (commandResult.Note != null) {
						MessageBox.Show(commandResult.Note != null ? commandResult.Note.Value : commandResult.Status.ToString(), this.Text);
					}
					if (commandResult.Data != null) {
						XDataForm xDataForm = new XDataForm(commandResult.Data);
						xDataForm.ShowDialog((Form)parentForm);
					}
					break;
				case Status.executing:
					XDataForm form = new XDataForm(commandResult.Data);
					if (form.ShowDialog(this) == DialogResult.Cancel) {
						return;
					}
					IQ newIq = new IQ(IqType.set, Client.MyJID, iq.From);
					newIq.GenerateId();
					commandResult.Status = Status.NONE;
					newIq.AddChild(commandResult);
					Client.IqGrabber.SendIq(newIq, OnCommandExecuted, null);
					break;
			}
		}
	}
}
