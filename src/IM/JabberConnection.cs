using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using agsXMPP;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.disco;
using agsXMPP.protocol.iq.roster;
using agsXMPP.protocol.x.muc;
using CalvaVan.WindowsMobile;

namespace CalvaVan.IM
{
	/// <summary>
	/// A client connection driven by its Presence: setting one goes online through the device's
	/// network, the socket and the login, then fetches the roster and sends the presence.
	/// Events come on the library's and the thread pool's threads.
	/// </summary>
	public class JabberConnection : XmppClientConnection, IDisposable
	{
		private const int RECONNECT_DELAY = 10000;

		/// <summary>Compares bare JIDs, ignoring case.</summary>
		public static readonly IEqualityComparer<Jid> JidComparer = new JidEqualityComparer(false);
		/// <summary>Compares JIDs with their resource, for room occupants.</summary>
		public static readonly IEqualityComparer<Jid> MucJidComparer = new JidEqualityComparer(true);

		private readonly ContactCollection m_contacts;
		private readonly object m_logLock = new object();
		private ConnectionStatus m_status;
		private Presence m_presence;
		private bool m_loggedIn;
		// Set when the user or a failed login closes the connection, so it is not reopened.
		private bool m_closing;
		private long m_bytesSent;
		private long m_bytesReceived;
		private NetworkConnection m_network;
		private Timer m_reconnectTimer;

		public JabberConnection()
		{
			m_contacts = new ContactCollection(this);
			DiscoManager = new DiscoManager(this);
			MucManager = new MucManager(this);
			Gmail.Query.Register();

			OnWriteXml += delegate(object sender, string xml) {
				Interlocked.Add(ref m_bytesSent, Encoding.UTF8.GetByteCount(xml));
				Log("sent", xml);
				Raise(DataSent);
			};
			OnReadXml += delegate(object sender, string xml) {
				Interlocked.Add(ref m_bytesReceived, Encoding.UTF8.GetByteCount(xml));
				Log("received", xml);
				Raise(DataReceived);
			};
			OnXmppConnectionStateChanged += delegate(object sender, XmppConnectionState state) {
				if (m_status == ConnectionStatus.Connecting && state != XmppConnectionState.Connecting && state != XmppConnectionState.Disconnected) {
					SetStatus(ConnectionStatus.LoggingIn);
				}
			};
			OnLogin += delegate {
				m_loggedIn = true;
				m_contacts.RequestVcard(MyJID);
			};
			OnAuthError += delegate {
				m_closing = true;
			};
			OnRosterStart += delegate {
				m_contacts.BeginRoster();
			};
			OnRosterItem += delegate(object sender, RosterItem item) {
				m_contacts.ApplyRosterItem(item);
				if (IsConnected && ContactUpdated != null) {
					ContactUpdated(this, new ContactEventArgs(item.Jid));
				}
			};
			OnRosterEnd += delegate {
				if (m_status == ConnectionStatus.LoggingIn) {
					SetStatus(ConnectionStatus.Online);
				}
			};
			OnPresence += delegate(object sender, Presence pres) {
				m_contacts.ApplyPresence(pres);
				Receive(pres);
			};
			OnMessage += delegate(object sender, Message msg) {
				Receive(msg);
			};
			OnIq += delegate(object sender, IQ iq) {
				if (iq.Query is Roster) {
					return;
				}
				// No sender means the account itself (RFC 6120, 8.1.2.1).
				if (iq.From == null) {
					iq.From = new Jid(MyJID.Bare);
				}
				if (iq.Type == IqType.result && iq.Vcard != null) {
					m_contacts.ApplyVcard(iq.From, iq.Vcard);
				}
				Receive(iq);
			};
			OnClose += delegate {
				Dropped();
			};
			OnSocketError += delegate {
				Dropped();
			};
		}

		public event EventHandler ConnectionStatusChanged;
		public event EventHandler DataSent;
		public event EventHandler DataReceived;
		/// <summary>Messages, presences and IQs other than roster ones.</summary>
		public event EventHandler<MessageEventArgs> MessageReceived;
		/// <summary>A roster push changed the contact.</summary>
		public event EventHandler<ContactEventArgs> ContactUpdated;

		public ConnectionStatus ConnectionStatus
		{
			get { return m_status; }
		}

		public bool IsConnecting
		{
			get { return m_status != ConnectionStatus.Offline && m_status != ConnectionStatus.Online; }
		}

		public bool IsConnected
		{
			get { return m_status == ConnectionStatus.Online; }
		}

		internal bool IsLoggedIn
		{
			get { return m_loggedIn; }
		}

		/// <summary>
		/// Null while offline. Setting a presence goes online or sends it; null goes offline.
		/// </summary>
		public Presence Presence
		{
			get { return m_presence; }
			set
			{
				Presence old = m_presence;
				m_presence = value;
				if (value == null) {
					if (old != null) {
						GoOffline();
					}
					return;
				}
				Show = value.Show;
				Status = value.Status;
				if (old == null) {
					Connect();
				} else if (IsConnected) {
					SendMyPresence();
				}
			}
		}

		public ContactCollection Contacts
		{
			get { return m_contacts; }
		}

		/// <summary>Bytes of XML sent since the current connection attempt began.</summary>
		public long BytesSent
		{
			get { return Interlocked.Read(ref m_bytesSent); }
		}

		public long BytesReceived
		{
			get { return Interlocked.Read(ref m_bytesReceived); }
		}

		/// <summary>When set, every XML sent and received is appended to this file.</summary>
		public string XmlLogFileName { get; set; }

		/// <summary>Reopens the connection after it drops, unless the user closed it.</summary>
		public bool AutoReconnect { get; set; }

		public DiscoManager DiscoManager { get; private set; }

		public MucManager MucManager { get; private set; }

		/// <summary>
		/// Sends; returns whether the element went out.
		/// </summary>
		public bool TrySend(Element e)
		{
			try {
				Send(e);
				return true;
			} catch (IOException) {
			} catch (SocketException) {
			} catch (ObjectDisposedException) {
			}
			return false;
		}

		public void Dispose()
		{
			Presence = null;
			if (m_network != null) {
				m_network.Dispose();
			}
		}

		private void Connect()
		{
			m_closing = false;
			m_bytesSent = m_bytesReceived = 0;
			SetStatus(ConnectionStatus.Network);
			if (m_network == null) {
				m_network = new NetworkConnection(ConnectServer ?? Server);
				m_network.Connected += delegate {
					OpenSocket();
				};
				m_network.ConnectionFailure += delegate {
					if (m_status == ConnectionStatus.Network) {
						Dropped();
					}
				};
			}
			if (m_network.Active) {
				OpenSocket();
			} else {
				m_network.Connect();
			}
		}

		private void OpenSocket()
		{
			if (m_presence != null && m_status == ConnectionStatus.Network) {
				SetStatus(ConnectionStatus.Connecting);
				Open();
			}
		}

		private void GoOffline()
		{
			m_closing = true;
			StopReconnect();
			Close();
			m_loggedIn = false;
			m_contacts.ClearPresences();
			if (m_network != null) {
				m_network.Disconnect();
			}
			SetStatus(ConnectionStatus.Offline);
		}

		/// <summary>
		/// The connection or the network is lost: offline, or a new attempt after a pause.
		/// </summary>
		private void Dropped()
		{
			m_loggedIn = false;
			m_contacts.ClearPresences();
			if (m_closing || m_presence == null || !AutoReconnect) {
				m_presence = null;
				SetStatus(ConnectionStatus.Offline);
			} else if (m_reconnectTimer == null) {
				SetStatus(ConnectionStatus.Network);
				m_reconnectTimer = new Timer(delegate {
					StopReconnect();
					if (m_presence != null && !m_closing) {
						Connect();
					}
				}, null, RECONNECT_DELAY, Timeout.Infinite);
			}
		}

		private void StopReconnect()
		{
			Timer timer = Interlocked.Exchange(ref m_reconnectTimer, null);
			if (timer != null) {
				timer.Dispose();
			}
		}

		private void SetStatus(ConnectionStatus status)
		{
			if (m_status != status) {
				m_status = status;
				Raise(ConnectionStatusChanged);
			}
		}

		private void Raise(EventHandler handler)
		{
			if (handler != null) {
				handler(this, EventArgs.Empty);
			}
		}

		private void Receive(agsXMPP.protocol.Base.XmppPacket packet)
		{
			if (MessageReceived != null) {
				MessageReceived(this, new MessageEventArgs(packet));
			}
		}

		private void Log(string direction, string xml)
		{
			string fileName = XmlLogFileName;
			if (fileName != null) {
				lock (m_logLock) {
					using (StreamWriter sw = File.AppendText(fileName)) {
						sw.WriteLine("<!-- {0} {1:G} -->", direction, DateTime.Now);
						sw.WriteLine(xml);
					}
				}
			}
		}

		private class JidEqualityComparer : IEqualityComparer<Jid>
		{
			private readonly bool m_withResource;

			public JidEqualityComparer(bool withResource)
			{
				m_withResource = withResource;
			}

			private string Key(Jid jid)
			{
				if (jid == null) {
					return null;
				}
				string bare = jid.Bare.ToLowerInvariant();
				return m_withResource ? bare + "/" + jid.Resource : bare;
			}

			public bool Equals(Jid x, Jid y)
			{
				return Key(x) == Key(y);
			}

			public int GetHashCode(Jid jid)
			{
				return jid == null ? 0 : Key(jid).GetHashCode();
			}
		}
	}
}
