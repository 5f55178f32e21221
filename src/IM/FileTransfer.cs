using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using agsXMPP;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.Base;
using agsXMPP.protocol.client;
using agsXMPP.protocol.extensions.bytestreams;
using agsXMPP.protocol.extensions.featureneg;
using agsXMPP.protocol.extensions.si;
using agsXMPP.protocol.x.data;

namespace CalvaVan.IM
{
	/// <summary>
	/// One file sent or received: the offer is a stream initiation (XEP-0096) negotiating SOCKS5
	/// bytestreams (XEP-0065), through a proxy or straight to this side's listening port. When
	/// the stream ends, the side that sees it first tells the other with a "done" iq (success or
	/// failure) and the other answers with the same; each chat shows the one it receives.
	/// </summary>
	public class FileTransfer
	{
		private const string PROFILE = "http://jabber.org/protocol/si/profile/file-transfer";
		private const string BYTESTREAMS = "http://jabber.org/protocol/bytestreams";
		private const string DONE_NAMESPACE = "urn:x-file-transfer:done";
		private const int BUFFER_SIZE = 8192;

		private readonly object m_lock = new object();
		private readonly bool m_initiator;
		private readonly string m_sid;
		private Jid m_from;
		private Jid m_peer;
		private IQ m_offer;
		private agsXMPP.protocol.extensions.filetransfer.File m_file;
		private XmppClientConnection m_client;
		private SynchronizationContext m_context;
		private Stream m_data;
		private Socket m_socket;
		private TcpListener m_listener;
		private readonly ManualResetEvent m_directConnected = new ManualResetEvent(false);
		private string m_streamId;
		private string m_activateId;
		private string m_doneId;
		private bool m_finished;

		/// <summary>Raised when the whole file is through and both sides know it, on the thread
		/// that started the stream (the UI thread).</summary>
		public event EventHandler Success;

		/// <summary>An incoming transfer, from its offer.</summary>
		public FileTransfer(IQ offer)
		{
			m_offer = offer;
			SI si = (SI)offer.SelectSingleElement(typeof(SI));
			m_sid = si.Id;
			m_file = si.File;
			m_peer = offer.From;
		}

		/// <summary>An outgoing transfer; set File (and Proxy or ListenPort) before taking the Offer.</summary>
		public FileTransfer(Jid from, Jid to)
		{
			m_initiator = true;
			m_sid = "ft" + Guid.NewGuid().ToString("N");
			m_from = from;
			m_peer = to;
		}

		public agsXMPP.protocol.extensions.filetransfer.File File
		{
			get { return m_file; }
			set { m_file = value; }
		}

		/// <summary>The proxy stream host offered to the receiver, or null.</summary>
		public StreamHost Proxy { get; set; }

		/// <summary>The port this side listens on for the receiver, or 0.</summary>
		public int ListenPort { get; set; }

		public IQ Offer
		{
			get
			{
				if (m_offer == null) {
					IQ iq = new IQ(IqType.set, m_from, m_peer);
					iq.Id = m_sid;
					SI si = new SI();
					si.Id = m_sid;
					si.MimeType = "application/octet-stream";
					si.Profile = PROFILE;
					si.File = m_file;
					Data form = new Data(XDataFormType.form);
					Field method = new Field("stream-method", null, FieldType.List_Single);
					method.AddOption(null, BYTESTREAMS);
					form.AddField(method);
					si.FeatureNeg = new FeatureNeg();
					si.FeatureNeg.Data = form;
					iq.AddChild(si);
					m_offer = iq;
				}
				return m_offer;
			}
		}

		#region Packet tests
		public static bool IsTransferOffer(XmppPacket msg)
		{
			IQ iq = msg as IQ;
			if (iq == null || iq.Type != IqType.set) {
				return false;
			}
			SI si = iq.SelectSingleElement(typeof(SI)) as SI;
			return si != null && si.Id != null && si.File != null;
		}

		public bool IsOffer(XmppPacket msg)
		{
			return IsTransferOffer(msg) && ((IQ)msg).Id == Offer.Id && ((SI)msg.SelectSingleElement(typeof(SI))).Id == m_sid;
		}

		public bool IsAccept(XmppPacket msg)
		{
			return IsReply(msg, IqType.result, Offer.Id);
		}

		public bool IsReject(XmppPacket msg)
		{
			return IsReply(msg, IqType.error, Offer.Id) && ((IQ)msg).Error != null && ((IQ)msg).Error.Condition == ErrorCondition.Forbidden;
		}

		public bool IsFailure(XmppPacket msg)
		{
			if (IsReply(msg, IqType.error, Offer.Id)) {
				return !IsReject(msg);
			}
			return IsReply(msg, IqType.error, m_streamId) || IsReply(msg, IqType.error, m_doneId) || DoneResult(msg) == "failure";
		}

		public bool IsSuccess(XmppPacket msg)
		{
			return DoneResult(msg) == "success";
		}

		private static bool IsReply(XmppPacket msg, IqType type, string id)
		{
			IQ iq = msg as IQ;
			return iq != null && id != null && iq.Type == type && iq.Id == id;
		}

		/// <summary>"success" or "failure" for a done iq of this transfer, else null.</summary>
		private string DoneResult(XmppPacket msg)
		{
			Element done = msg is IQ ? msg.SelectSingleElement("done", DONE_NAMESPACE) : null;
			return done != null && done.GetAttribute("sid") == m_sid ? done.GetAttribute("result") : null;
		}
		#endregion

		#region Answers to the offer
		public XmppPacket SendAccept(XmppClientConnection client)
		{
			IQ iq = Reply(client, IqType.result);
			SI si = new SI();
			Data form = new Data(XDataFormType.submit);
			Field method = new Field();
			method.Var = "stream-method";
			method.SetValue(BYTESTREAMS);
			form.AddField(method);
			si.FeatureNeg = new FeatureNeg();
			si.FeatureNeg.Data = form;
			iq.AddChild(si);
			client.Send(iq);
			return iq;
		}

		public XmppPacket SendReject(XmppClientConnection client)
		{
			IQ iq = Reply(client, IqType.error);
			Error error = new Error(ErrorType.cancel, ErrorCondition.Forbidden);
			error.Code = 403;
			error.ErrorText = "Offer Declined";
			iq.Error = error;
			client.Send(iq);
			return iq;
		}

		private IQ Reply(XmppClientConnection client, IqType type)
		{
			IQ iq = new IQ(type, client.MyJID, m_offer.From);
			iq.Id = m_offer.Id;
			return iq;
		}

		/// <summary>The receiver's accept: its full JID is where the stream hosts go.</summary>
		public void HandleAccept(IQ accept)
		{
			m_peer = accept.From;
		}
		#endregion

		#region Streams
		/// <summary>Offers the stream hosts to the receiver; the data is written once one is used.</summary>
		public void SendStream(XmppClientConnection client, Stream data)
		{
			Start(client, data);
			ByteStreamIq iq = new ByteStreamIq(IqType.set, m_peer);
			iq.Query.Sid = m_sid;
			if (ListenPort != 0) {
				try {
					TcpListener listener = new TcpListener(IPAddress.Any, ListenPort);
					listener.Start();
					m_listener = listener;
					ThreadPool.QueueUserWorkItem(AcceptDirect);
					foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName())) {
						if (address.AddressFamily == AddressFamily.InterNetwork) {
							iq.Query.AddStreamHost(client.MyJID, address.ToString(), ListenPort);
						}
					}
				} catch (SocketException) {
				}
				if (m_listener != null && iq.Query.GetStreamHosts().Length == 0) {
					iq.Query.AddStreamHost(client.MyJID, IPAddress.Loopback.ToString(), ListenPort);
				}
			}
			if (Proxy != null) {
				iq.Query.AddStreamHost(Proxy.Jid, Proxy.Host, Proxy.Port);
			}
			m_streamId = iq.Id;
			if (iq.Query.GetStreamHosts().Length == 0) {
				Finish(false, true);
				return;
			}
			client.Send(iq);
		}

		/// <summary>Waits for the sender's stream hosts and writes what comes into data.</summary>
		public void BeginReceiveStream(XmppClientConnection client, Stream data)
		{
			Start(client, data);
		}

		private void Start(XmppClientConnection client, Stream data)
		{
			m_client = client;
			m_context = SynchronizationContext.Current;
			m_data = data;
			client.OnIq += Client_OnIq;
		}

		/// <summary>Runs on the connection's reader thread, after the program has seen the iq.</summary>
		private void Client_OnIq(object sender, IQ iq)
		{
			ByteStream query = iq.Query as ByteStream;
			string done = DoneResult(iq);
			if (!m_initiator && iq.Type == IqType.set && query != null && query.Sid == m_sid) {
				ThreadPool.QueueUserWorkItem(Receive, iq);
			} else if (done != null && iq.Type == IqType.set) {
				IQ reply = new IQ(IqType.result, m_client.MyJID, iq.From);
				reply.Id = iq.Id;
				reply.AddChild(Done(done));
				m_client.Send(reply);
				Finish(done == "success", false);
				End(done == "success");
			} else if (done != null && iq.Type == IqType.result && iq.Id == m_doneId) {
				End(done == "success");
			} else if (IsReply(iq, IqType.error, m_doneId)) {
				End(false);
			} else if (IsReply(iq, IqType.error, m_streamId) || IsReply(iq, IqType.error, m_activateId)) {
				Finish(false, true);
			} else if (IsReply(iq, IqType.result, m_streamId) && query != null && query.StreamHostUsed != null) {
				ThreadPool.QueueUserWorkItem(UseStreamHost, query.StreamHostUsed.Jid);
			} else if (IsReply(iq, IqType.result, m_activateId)) {
				ThreadPool.QueueUserWorkItem(Write);
			}
		}

		private Element Done(string result)
		{
			Element done = new Element("done", null, DONE_NAMESPACE);
			done.SetAttribute("sid", m_sid);
			done.SetAttribute("result", result);
			return done;
		}

		/// <summary>Closes the socket and the data; with notify, tells the peer how it ended.</summary>
		private void Finish(bool success, bool notify)
		{
			lock (m_lock) {
				if (m_finished) {
					return;
				}
				m_finished = true;
			}
			if (m_listener != null) {
				m_listener.Stop();
			}
			if (m_socket != null) {
				m_socket.Close();
			}
			m_data.Close();
			if (notify) {
				IQ iq = new IQ(IqType.set, m_client.MyJID, m_peer);
				m_doneId = iq.Id = m_sid + (m_initiator ? "-i" : "-t");
				iq.AddChild(Done(success ? "success" : "failure"));
				Send(iq);
			}
		}

		/// <summary>The peer has answered: stop listening and tell the program on success.</summary>
		private void End(bool success)
		{
			m_client.OnIq -= Client_OnIq;
			if (success) {
				m_context.Post(RaiseSuccess, null);
			}
		}

		/// <summary>Sends from a worker thread, where a dropped connection must not end the program.</summary>
		private void Send(Element e)
		{
			try {
				m_client.Send(e);
			} catch (IOException) {
			} catch (ObjectDisposedException) {
			}
		}

		private void RaiseSuccess(object state)
		{
			Success(this, EventArgs.Empty);
		}

		/// <summary>Receiver: connects to the first stream host that answers and reads the file.</summary>
		private void Receive(object state)
		{
			IQ iq = (IQ)state;
			string hash = Hash(m_sid, iq.From, m_client.MyJID);
			StreamHost used = null;
			foreach (StreamHost host in ((ByteStream)iq.Query).GetStreamHosts()) {
				try {
					m_socket = Connect(host.Host, host.Port, hash);
					used = host;
					break;
				} catch (Exception) {
				}
			}
			IQ reply = new IQ(used != null ? IqType.result : IqType.error, m_client.MyJID, iq.From);
			reply.Id = iq.Id;
			if (used == null) {
				reply.Error = new Error(ErrorType.cancel, ErrorCondition.ItemNotFound);
				Send(reply);
				return;
			}
			ByteStream query = new ByteStream();
			query.Sid = m_sid;
			query.StreamHostUsed = new StreamHostUsed(used.Jid);
			reply.AddChild(query);
			Send(reply);

			bool whole = false;
			try {
				byte[] buffer = new byte[BUFFER_SIZE];
				long left = m_file.Size;
				int n = 1;
				while (left > 0 && (n = m_socket.Receive(buffer, (int)Math.Min(left, buffer.Length), SocketFlags.None)) > 0) {
					m_data.Write(buffer, 0, n);
					left -= n;
				}
				whole = left == 0;
			} catch (Exception) {
			}
			Finish(whole, true);
		}

		/// <summary>Sender: the receiver connected to a host; through the proxy it must be activated first.</summary>
		private void UseStreamHost(object state)
		{
			Jid used = (Jid)state;
			try {
				if (Proxy != null && used.Equals(Proxy.Jid)) {
					m_socket = Connect(Proxy.Host, Proxy.Port, Hash(m_sid, m_client.MyJID, m_peer));
					ByteStreamIq iq = new ByteStreamIq(IqType.set, Proxy.Jid);
					iq.Query.Sid = m_sid;
					iq.Query.Activate = new Activate(m_peer);
					m_activateId = iq.Id;
					m_client.Send(iq);
				} else {
					m_directConnected.WaitOne();
					Write(null);
				}
			} catch (Exception) {
				Finish(false, true);
			}
		}

		private void Write(object state)
		{
			try {
				byte[] buffer = new byte[BUFFER_SIZE];
				int n;
				while ((n = m_data.Read(buffer, 0, buffer.Length)) > 0) {
					m_socket.Send(buffer, n, SocketFlags.None);
				}
				// The end of the data tells the proxy to pass on what it still holds; the socket
				// closes when the receiver reports.
				m_socket.Shutdown(SocketShutdown.Send);
			} catch (Exception) {
				Finish(false, true);
			}
		}
		#endregion

		#region SOCKS5
		/// <summary>SHA1(SID + initiator JID + target JID) in lowercase hex, the SOCKS5 address.</summary>
		private static string Hash(string sid, Jid initiator, Jid target)
		{
			using (SHA1 sha = SHA1.Create()) {
				byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sid + initiator + target));
				StringBuilder sb = new StringBuilder();
				foreach (byte b in hash) {
					sb.Append(b.ToString("x2"));
				}
				return sb.ToString();
			}
		}

		/// <summary>A connect request (code 1) or a success reply (code 0) for the hash, port 0.</summary>
		private static byte[] Request(byte code, string hash)
		{
			byte[] request = new byte[7 + hash.Length];
			request[0] = 5;
			request[1] = code;
			request[3] = 3;
			request[4] = (byte)hash.Length;
			Encoding.ASCII.GetBytes(hash, 0, hash.Length, request, 5);
			return request;
		}

		private static byte[] ReadExactly(Socket socket, int count)
		{
			byte[] buffer = new byte[count];
			for (int read = 0, n; read < count; read += n) {
				if ((n = socket.Receive(buffer, read, count - read, SocketFlags.None)) <= 0) {
					throw new IOException("The SOCKS5 connection closed.");
				}
			}
			return buffer;
		}

		/// <summary>SOCKS5 client: connects and asks for the hash, without authentication.</summary>
		private static Socket Connect(string host, int port, string hash)
		{
			Socket socket = new TcpClient(host, port).Client;
			try {
				socket.Send(new byte[]{ 5, 1, 0 });
				byte[] answer = ReadExactly(socket, 2);
				if (answer[0] != 5 || answer[1] != 0) {
					throw new IOException("The SOCKS5 host refused.");
				}
				socket.Send(Request(1, hash));
				answer = ReadExactly(socket, 5);
				if (answer[1] != 0) {
					throw new IOException("The SOCKS5 host refused the connection.");
				}
				ReadExactly(socket, answer[4] + 2);
				return socket;
			} catch {
				socket.Close();
				throw;
			}
		}

		/// <summary>SOCKS5 server for the receiver connecting straight to this side's port.</summary>
		private void AcceptDirect(object state)
		{
			string hash = Hash(m_sid, m_client.MyJID, m_peer);
			try {
				while (true) {
					Socket socket = m_listener.AcceptSocket();
					try {
						byte[] greeting = ReadExactly(socket, 2);
						ReadExactly(socket, greeting[1]);
						socket.Send(new byte[]{ 5, 0 });
						byte[] request = ReadExactly(socket, 5);
						string address = Encoding.ASCII.GetString(ReadExactly(socket, request[4] + 2), 0, request[4]);
						if (request[1] == 1 && address == hash) {
							socket.Send(Request(0, hash));
							m_socket = socket;
							m_listener.Stop();
							m_directConnected.Set();
							return;
						}
					} catch (IOException) {
					} catch (SocketException) {
					}
					socket.Close();
				}
			} catch (Exception) {
				// The listener was stopped.
			}
		}
		#endregion
	}
}
