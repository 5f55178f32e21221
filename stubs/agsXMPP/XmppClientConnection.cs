// Stands in for agsXMPP (the XMPP library): the client connection. Reads the stream on its own
// thread and raises every event there, but for OnSocketError and OnClose when the runtime's
// shutdown aborts that thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using agsXMPP.Factory;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.register;
using agsXMPP.protocol.iq.roster;

namespace agsXMPP
{
	public class XmppClientConnection
	{
		private readonly object m_writeLock = new object();
		private TcpClient m_client;
		private Stream m_stream;
		private Timer m_keepAliveTimer;
		private Timer m_closeTimer;
		private volatile bool m_closing;
		private bool m_registerDone;
		private bool m_eof;
		private Decoder m_decoder;
		private XmppConnectionState m_state;
		private bool m_sessionNeeded;
		private Jid m_myJid;

		public XmppClientConnection()
		{
			Port = 5222;
			Resource = "agsXMPP";
			KeepAlive = true;
			KeepAliveInterval = 120;
			AutoResolveConnectServer = true;
			AutoRoster = true;
			AutoPresence = true;
			Show = ShowType.NONE;
			IqGrabber = new IqGrabber(this);
			RosterManager = new RosterManager(this);
			PresenceManager = new PresenceManager(this);
		}

		#region Properties
		public string Username { get; set; }
		public string Password { get; set; }
		public string Server { get; set; }
		/// <summary>The host to connect to; null means Server.</summary>
		public string ConnectServer { get; set; }
		public int Port { get; set; }
		public string Resource { get; set; }
		public int Priority { get; set; }
		/// <summary>Show and Status go with Priority into SendMyPresence.</summary>
		public ShowType Show { get; set; }
		public string Status { get; set; }
		/// <summary>Registers Username/Password in band (XEP-0077) before logging in.</summary>
		public bool RegisterAccount { get; set; }
		public bool KeepAlive { get; set; }
		/// <summary>Seconds between the whitespace keep-alives.</summary>
		public int KeepAliveInterval { get; set; }
		/// <summary>Kept for the library's shape; SRV lookup is not done.</summary>
		public bool AutoResolveConnectServer { get; set; }
		/// <summary>Request the roster after login (default true).</summary>
		public bool AutoRoster { get; set; }
		/// <summary>Send SendMyPresence after the roster (or after login without AutoRoster); default true.</summary>
		public bool AutoPresence { get; set; }
		/// <summary>The server's bound JID once logged in, else Username@Server/Resource.</summary>
		public Jid MyJID
		{
			get { return m_myJid ?? new Jid(Username, Server, Resource); }
			set { m_myJid = value; }
		}
		public bool Authenticated { get; private set; }
		public IqGrabber IqGrabber { get; private set; }
		public RosterManager RosterManager { get; private set; }
		public PresenceManager PresenceManager { get; private set; }

		private void SetState(XmppConnectionState state)
		{
			if (m_state != state) {
				m_state = state;
				if (OnXmppConnectionStateChanged != null) {
					OnXmppConnectionStateChanged(this, state);
				}
			}
		}
		#endregion

		#region Events
		public event ObjectHandler OnLogin;
		public event XmppElementHandler OnAuthError;
		public event XmppElementHandler OnRegisterError;
		public event ObjectHandler OnPasswordChanged;
		public event MessageHandler OnMessage;
		public event PresenceHandler OnPresence;
		public event IqHandler OnIq;
		public event ObjectHandler OnRosterStart;
		public event RosterHandler OnRosterItem;
		public event ObjectHandler OnRosterEnd;
		/// <summary>Raw text as read from the socket.</summary>
		public event XmlHandler OnReadXml;
		/// <summary>Raw text as written to the socket.</summary>
		public event XmlHandler OnWriteXml;
		/// <summary>Raised once the socket is closed (only when it had been connected, and not at shutdown).</summary>
		public event ObjectHandler OnClose;
		public event ErrorHandler OnSocketError;
		public event XmppConnectionStateHandler OnXmppConnectionStateChanged;
		#endregion

		#region Open and close
		/// <summary>Connects and logs in on a background thread; OnLogin tells when it is done.</summary>
		public void Open()
		{
			if (m_state != XmppConnectionState.Disconnected) {
				return;
			}
			m_closing = false;
			m_registerDone = !RegisterAccount;
			Authenticated = false;
			m_myJid = null;
			m_client = new TcpClient();
			SetState(XmppConnectionState.Connecting);
			Thread thread = new Thread(Run);
			thread.IsBackground = true;
			thread.Name = "XMPP reader";
			thread.Start(m_client);
		}

		/// <summary>Ends the stream and closes the socket; OnClose follows on the reader thread.</summary>
		public void Close()
		{
			TcpClient client = m_client;
			if (client == null || m_closing) {
				return;
			}
			m_closing = true;
			try {
				if (m_stream != null) {
					Send("</stream:stream>");
					client.Client.Shutdown(SocketShutdown.Send);
					m_closeTimer = new Timer(o => client.Close(), null, 3000, Timeout.Infinite);
					return;
				}
			} catch (Exception) {
			}
			client.Close();
		}

		private void Run(object state)
		{
			TcpClient client = (TcpClient)state;
			bool connected = false;
			try {
				client.Connect(string.IsNullOrEmpty(ConnectServer) ? Server : ConnectServer, Port);
				connected = true;
				m_eof = false;
				m_decoder = Encoding.UTF8.GetDecoder();
				m_stream = new LoggingStream(this, client.GetStream());
				SetState(XmppConnectionState.Connected);
				while (ReadStream()) {
				}
			} catch (Exception ex) {
				if (!m_closing && !m_eof && !Environment.HasShutdownStarted && (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
					&& OnSocketError != null) {
					OnSocketError(this, ex);
				}
			} finally {
				if (m_keepAliveTimer != null) {
					m_keepAliveTimer.Dispose();
					m_keepAliveTimer = null;
				}
				lock (m_writeLock) {
					m_stream = null;
				}
				client.Close();
				m_client = null;
				Authenticated = false;
				SetState(XmppConnectionState.Disconnected);
				if (connected && OnClose != null && !Environment.HasShutdownStarted) {
					OnClose(this);
				}
			}
		}

		/// <summary>Counts and logs what the XML reader takes from the socket.</summary>
		private class LoggingStream : Stream
		{
			private XmppClientConnection m_owner;
			private Stream m_inner;

			public LoggingStream(XmppClientConnection owner, Stream inner)
			{
				m_owner = owner;
				m_inner = inner;
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				int n = m_inner.Read(buffer, offset, count);
				if (n == 0) {
					m_owner.m_eof = true;
				} else if (m_owner.OnReadXml != null) {
					char[] chars = new char[n];
					int c = m_owner.m_decoder.GetChars(buffer, offset, n, chars, 0);
					m_owner.OnReadXml(m_owner, new string(chars, 0, c));
				}
				return n;
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				m_inner.Write(buffer, offset, count);
			}

			public override bool CanRead { get { return true; } }
			public override bool CanSeek { get { return false; } }
			public override bool CanWrite { get { return true; } }
			public override long Length { get { throw new NotSupportedException(); } }
			public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
			public override void Flush() { m_inner.Flush(); }
			public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
			public override void SetLength(long value) { throw new NotSupportedException(); }
		}

		/// <summary>Sends the stream header and reads that stream, building each top-level element
		/// through the ElementFactory. True when the stream restarts (after SASL success).</summary>
		private bool ReadStream()
		{
			Send("<?xml version='1.0'?><stream:stream to='" + Server + "' xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams' version='1.0'>");
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.DtdProcessing = DtdProcessing.Prohibit;
			settings.CheckCharacters = false;
			settings.IgnoreComments = true;
			Stack<Element> open = new Stack<Element>();
			using (XmlReader reader = XmlReader.Create(m_stream, settings)) {
				while (reader.Read()) {
					switch (reader.NodeType) {
						case XmlNodeType.Element:
							if (reader.Depth == 0) {
								break;
							}
							Element parent = open.Count == 0 ? null : open.Peek();
							Element e = ElementFactory.GetElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
							bool empty = reader.IsEmptyElement;
							if (parent == null || parent.Namespace != reader.NamespaceURI) {
								e.Namespace = reader.NamespaceURI;
							}
							while (reader.MoveToNextAttribute()) {
								if (reader.Prefix != "xmlns" && reader.Name != "xmlns") {
									e.SetAttribute(reader.Name, reader.Value);
								}
							}
							if (parent != null) {
								parent.AddChild(e);
							} else if (empty && Dispatch(e)) {
								return true;
							}
							if (!empty) {
								open.Push(e);
							}
							break;
						case XmlNodeType.Text:
						case XmlNodeType.CDATA:
						case XmlNodeType.Whitespace:
						case XmlNodeType.SignificantWhitespace:
							if (open.Count > 0) {
								open.Peek().Value += reader.Value;
							}
							break;
						case XmlNodeType.EndElement:
							if (open.Count == 0) {
								return false;
							}
							Element done = open.Pop();
							if (open.Count == 0 && Dispatch(done)) {
								return true;
							}
							break;
					}
				}
			}
			return false;
		}
		#endregion

		#region Stream handling
		/// <summary>Handles one top-level element; true when the stream must restart.</summary>
		private bool Dispatch(Element e)
		{
			try {
				// A stream error, or any other top-level element not matched below, is dropped
				// without an event. agsXMPP reports stream errors through its OnStreamError event.
				if (e.Namespace == Uri.STREAM && e.TagName == "features") {
					OnFeatures(e);
				} else if (e.Namespace == Uri.SASL) {
					return OnSasl(e);
				} else if (e is IQ) {
					IQ iq = (IQ)e;
					IqGrabber.Handle(iq);
					if (OnIq != null) {
						OnIq(this, iq);
					}
					if (iq.Query is Roster && (iq.Type == IqType.result || iq.Type == IqType.set)) {
						OnRosterIq(iq);
					}
				} else if (e is Message) {
					if (OnMessage != null) {
						OnMessage(this, (Message)e);
					}
				} else if (e is Presence) {
					if (OnPresence != null) {
						OnPresence(this, (Presence)e);
					}
				}
			} catch (Exception ex) when (!(ex is IOException)) {
				// Exceptions of event handlers are dropped; the reader goes on.
			}
			return false;
		}

		private void OnFeatures(Element features)
		{
			// A starttls feature in the list is ignored and login goes on in the clear. agsXMPP
			// negotiates StartTLS when the server offers it and the connection has it enabled.
			if (!Authenticated) {
				if (!m_registerDone) {
					m_registerDone = true;
					SetState(XmppConnectionState.Registering);
					RegisterIq iq = new RegisterIq(IqType.set);
					iq.Query.Username = Username;
					iq.Query.Password = Password;
					IqGrabber.SendIq(iq, OnRegisterResult, features);
				} else {
					StartSasl(features);
				}
				return;
			}
			if (features.SelectSingleElement("bind", Uri.BIND) != null) {
				Element session = features.SelectSingleElement("session", Uri.SESSION);
				m_sessionNeeded = session != null && !session.HasTag("optional");
				SetState(XmppConnectionState.Binding);
				IQ iq = new IQ(IqType.set);
				Element bind = new Element("bind", null, Uri.BIND);
				bind.SetTag("resource", Resource);
				iq.AddChild(bind);
				IqGrabber.SendIq(iq, OnBindResult, null);
			}
		}

		private void OnRegisterResult(object sender, IQ iq, object features)
		{
			if (iq.Type == IqType.result) {
				SetState(XmppConnectionState.Registered);
			} else if (OnRegisterError != null) {
				OnRegisterError(this, iq);
			}
			// The login goes on either way: an account that already exists still logs in.
			StartSasl((Element)features);
		}

		/// <summary>SASL PLAIN, which the server offers without TLS here.</summary>
		private void StartSasl(Element features)
		{
			// Always sends PLAIN without looking at the mechanisms the server lists. agsXMPP picks
			// among the offered mechanisms, such as DIGEST-MD5 and PLAIN.
			SetState(XmppConnectionState.Authenticating);
			Element auth = new Element("auth", null, Uri.SASL);
			auth.SetAttribute("mechanism", "PLAIN");
			auth.Value = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + Username + "\0" + Password));
			Send(auth);
		}

		private bool OnSasl(Element e)
		{
			switch (e.TagName) {
				case "success":
					Authenticated = true;
					SetState(XmppConnectionState.Authenticated);
					return true;
				case "failure":
					if (OnAuthError != null) {
						OnAuthError(this, e);
					}
					Close();
					break;
			}
			return false;
		}

		private void OnBindResult(object sender, IQ iq, object data)
		{
			if (iq.Type != IqType.result) {
				Close();
				return;
			}
			string jid = iq.SelectSingleElement("bind", Uri.BIND).GetTag("jid");
			if (jid != null) {
				MyJID = new Jid(jid);
			}
			SetState(XmppConnectionState.Binded);
			if (m_sessionNeeded) {
				SetState(XmppConnectionState.StartSession);
				IQ session = new IQ(IqType.set);
				session.AddChild(new Element("session", null, Uri.SESSION));
				IqGrabber.SendIq(session, OnSessionResult, null);
			} else {
				OnSessionResult(this, null, null);
			}
		}

		private void OnSessionResult(object sender, IQ iq, object data)
		{
			SetState(XmppConnectionState.SessionStarted);
			if (KeepAlive && KeepAliveInterval > 0) {
				m_keepAliveTimer = new Timer(SendKeepAlive, null, KeepAliveInterval * 1000, KeepAliveInterval * 1000);
			}
			if (OnLogin != null) {
				OnLogin(this);
			}
			if (AutoRoster) {
				RequestRoster();
			} else if (AutoPresence) {
				SendMyPresence();
			}
		}

		private void SendKeepAlive(object state)
		{
			try {
				Send(" ");
			} catch (Exception) {
			}
		}

		private void OnRosterIq(IQ iq)
		{
			if (iq.Type == IqType.result && OnRosterStart != null) {
				OnRosterStart(this);
			}
			foreach (RosterItem item in ((Roster)iq.Query).GetRoster()) {
				if (OnRosterItem != null) {
					OnRosterItem(this, item);
				}
			}
			if (iq.Type == IqType.result) {
				if (OnRosterEnd != null) {
					OnRosterEnd(this);
				}
				if (AutoPresence) {
					SendMyPresence();
				}
			} else {
				IQ ack = new IQ(IqType.result);
				ack.Id = iq.Id;
				Send(ack);
			}
		}
		#endregion

		#region Sending
		public void Send(Element e)
		{
			Send(e.ToString());
		}

		/// <summary>Writes raw XML; does nothing while there is no connection. Socket errors are thrown.</summary>
		public void Send(string xml)
		{
			byte[] data = Encoding.UTF8.GetBytes(xml);
			lock (m_writeLock) {
				if (m_stream == null) {
					return;
				}
				m_stream.Write(data, 0, data.Length);
			}
			if (OnWriteXml != null) {
				OnWriteXml(this, xml);
			}
		}

		public void RequestRoster()
		{
			Send(new RosterIq(IqType.get));
		}

		/// <summary>Sends Show, Status and Priority as presence.</summary>
		public void SendMyPresence()
		{
			Send(new Presence(Show, Status, Priority));
		}

		/// <summary>Changes the password in band; answers with OnPasswordChanged or OnRegisterError.</summary>
		public void ChangePassword(string newPassword)
		{
			RegisterIq iq = new RegisterIq(IqType.set, new Jid(Server));
			iq.Query.Username = Username;
			iq.Query.Password = newPassword;
			IqGrabber.SendIq(iq, OnChangePasswordResult, newPassword);
		}

		private void OnChangePasswordResult(object sender, IQ iq, object newPassword)
		{
			if (iq.Type == IqType.result) {
				Password = (string)newPassword;
				if (OnPasswordChanged != null) {
					OnPasswordChanged(this);
				}
			} else if (OnRegisterError != null) {
				OnRegisterError(this, iq);
			}
		}
		#endregion
	}
}
