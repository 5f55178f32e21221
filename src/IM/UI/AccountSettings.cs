using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using agsXMPP;
using CalvaVan.Serialization;
using CalvaVan.Utility;
using agsXMPP.protocol.client;

namespace CalvaVan.IM.UI
{
	/// <summary>
	/// Stores settings for a connection.
	/// </summary>
	internal class AccountSettings : ISettings, ICloneable
	{
		#region Constructor
		/// <summary>
		/// Defaults for a new account. Password, ConnectServerName and ProxyJid start null, and the
		/// port starts as DefaultPort.
		/// </summary>
		public AccountSettings()
		{
			Jid = null;
			NewMailNotification = true;
			RegisterThis = false;
			KeepAliveInterval = 120;
			Resource = "calvavan IM";
			Priority = 5;
			AutoDiscoverProxy = true;
			ProxyDiscovered = false;
			IncomingConnectionsPort = 0;
			SavedPresences = new List<PresenceListItem>();
			ConnectionBytes = 4000;
		}

		#endregion

		#region Public constants

		/// <summary>
		/// The default port to use to connect to the server
		/// </summary>
		public const Int32 DefaultPort = 5222;
		/// <summary>
		/// The cap is applied only when SavedPresencesArray is loaded. Entries added to
		/// SavedPresences directly are not trimmed here.
		/// </summary>
		private const int MaxSavedPresences = 5;

		#endregion
		#region Private fields
		private String m_connectServer;
		/// <summary>
		/// The port is kept as text so that a non-numeric port from a settings file survives until
		/// IsValid or ConnectPort parses it.
		/// </summary>
		private String m_connectPort = DefaultPort.ToString();
		private Jid m_proxyJid;
		#endregion
		#region Public properties

		/// <summary>
		/// Gets or sets the full jid of this client
		/// </summary>
		public Jid Jid { get; set; }

		/// <summary>
		/// Gets or sets the full jid of this client
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		[VisibleOption]
		public String JidString
		{
			// Only the bare JID is saved, so the resource part of Jid is lost on a save and load
			// round trip.
			get
			{
				if (Jid != null)
				{
					return Jid.Bare;
				}
				else
				{
					return null;
				}
			}
			// Loading calls setters in the order the file lists them. If JidString comes after
			// Proxy, ProxyDiscovered or ConnectionBytes, this setter overwrites their loaded
			// values.
			set
			{
				Jid = new Jid(value);
				// Only a discovered proxy is dropped when the account changes. A proxy entered by
				// the user is kept.
				if (ProxyDiscovered)
				{
					ProxyJid = null;
				}
				ProxyDiscovered = false;
				ConnectionBytes = 1000;
			}
		}

		/// <summary>
		/// Gets or sets the password of the client
		/// </summary>
		[HiddenOption]
		[VisibleOption]
		public String Password { get; set; }

		/// <summary>
		/// Gets or sets the Base64-encoded version of <see cref="Password"/>.
		/// Read from older settings files only; <see cref="ProtectedPassword"/> is saved instead.
		/// </summary>
		public String EncodedPassword
		{
			get
			{
				if (Password != null)
				{
					return StringsUtility.ToBase64(Password);
				}
				else
				{
					return null;
				}
			}
			// There is no Saved attribute here, so the loader accepts an EncodedPassword entry
			// only when it is called with ignoreErrors; otherwise it throws.
			set
			{
				Password = value == null ? null : StringsUtility.FromBase64(value);
			}
		}

		/// <summary>
		/// Gets or sets <see cref="Password"/> encrypted for the current user.
		/// For the purposes of serialization only.
		/// </summary>
		[SimpleSerializer.SavedAttribute]
		public String ProtectedPassword
		{
			get
			{
				if (Password != null)
				{
					// The encrypted bytes are tied to the current Windows user and are
					// Base64-encoded so they fit in an XML attribute.
					return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Password), null, DataProtectionScope.CurrentUser));
				}
				else
				{
					return null;
				}
			}
			set
			{
				try
				{
					Password = value == null ? null : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
				}
				catch (CryptographicException)
				{
					// Encrypted for another user or device: the password is asked for again.
					Password = null;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether to notify about new mail
		/// </summary>
		[VisibleOption]
		[SimpleSerializer.SavedAttribute]
		public Boolean NewMailNotification { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether at the next login the client
		/// should register itself.
		/// </summary>
		[VisibleOption]
		public Boolean RegisterThis { get; set; }

		/// <summary>
		/// Gets or sets the server and port that clients will connect to
		/// </summary>
		[VisibleOption]
		[AdvancedOption]
		[SimpleSerializer.SavedAttribute]
		public String ConnectServer
		{
			get
			{
				// The port is written only when it differs from the default. For example, "host"
				// with "5222" gives "host", and "host" with "5223" gives "host:5223".
				return MergeServerPort(m_connectServer, m_connectPort, DefaultPort);
			}
			set
			{
				SplitServerPort(value, out m_connectServer, out m_connectPort, DefaultPort);
			}
		}

		/// <summary>
		/// Examples: "host:5223" gives ("host", "5223"), "host" gives ("host", "5222"), and "a:b:c"
		/// gives (null, null). The port text is not checked here; IsValid rejects a bad port later.
		/// </summary>
		private static void SplitServerPort(String serverPortString, out String server, out String port, int defaultPort)
		{
			// A null input is treated as empty. Split always returns at least one token, so null
			// yields a null server and the default port.
			String[] tokens = (serverPortString ?? String.Empty).Split(':');
			port = null;
			server = null;
			switch (tokens.Length)
			{
				case 2:     // <server>:<port>
					server = tokens[0];
					port = tokens[1];
					break;
				case 1:     // <server>
					server = serverPortString;
					port = defaultPort.ToString();
					break;
				case 0:     // empty string
					server = null;
					port = defaultPort.ToString();
					break;
				default:
					break;
			}
		}

		private static String MergeServerPort(String server, String port, int defaultPort)
		{
			// This is a plain string comparison, so "05222" is not treated as the default and
			// keeps its colon form.
			if (port == defaultPort.ToString())
			{
				return server;
			}
			else
			{
				return server + ":" + port;
			}
		}

		/// <summary>
		/// Gets the port the client should connect to.
		/// </summary>
		/// <value>The connect port.</value>
		public Int32 ConnectPort
		{
			get
			{
				// This throws when the port is missing or not a valid Int32. Check IsValid first.
				return Int32.Parse(m_connectPort);
			}
		}

		/// <summary>
		/// Gets or sets the name of the connect server.
		/// </summary>
		/// <value>The name of the connect server.</value>
		public String ConnectServerName
		{
			get
			{
				return m_connectServer;
			}
			// This changes only the host; the stored port is kept.
			set
			{
				m_connectServer = value;
			}
		}

		/// <summary>
		/// Gets or sets the keep alive interval.
		/// </summary>
		/// <value>The keep alive interval.</value>
		[VisibleOption]
		[AdvancedOption]
		[SimpleSerializer.SavedAttribute]
		public Int32 KeepAliveInterval { get; set; }

		/// <summary>
		/// Gets or sets the resource the client should connect to.
		/// </summary>
		/// <value>The resource.</value>
		[VisibleOption]
		[AdvancedOption]
		[SimpleSerializer.SavedAttribute]
		public String Resource { get; set; }

		/// <summary>
		/// Gets or sets the priority.
		/// </summary>
		/// <value>The priority.</value>
		[VisibleOption]
		[SimpleSerializer.SavedAttribute]
		[AdvancedOption]
		public Int32 Priority { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether to automatically discover the proxy.
		/// </summary>
		/// <value><c>true</c> if [automatically discover proxy]; otherwise, <c>false</c>.</value>
		[AdvancedOption]
		[VisibleOption]
		[SimpleSerializer.SavedAttribute]
		public Boolean AutoDiscoverProxy { get; set; }

		/// <summary>
		/// Gets the name of the proxy.
		/// </summary>
		/// <value>The name of the proxy.</value>
		public Jid ProxyJid
		{
			get
			{
				// A JID with an empty bare part, such as one built from an empty Proxy entry, is
				// reported as no proxy.
				if (m_proxyJid != null && !String.IsNullOrEmpty(m_proxyJid.Bare))
				{
					return m_proxyJid;
				}
				else
				{
					return null;
				}
			}
			set
			{
				m_proxyJid = value;
			}
		}

		/// <summary>
		/// Gets or sets the proxy (for serialization only).
		/// </summary>
		/// <remarks>Use the <see cref="ProxyJid"/> property instead.</remarks>
		[AdvancedOption]
		[SimpleSerializer.SavedAttribute]
		[VisibleOption]
		public String Proxy
		{
			get
			{
				// This reads the raw field, so it can save a proxy that ProxyJid reports as null.
				if (m_proxyJid != null)
				{
					return m_proxyJid.Bare;
				}
				else
				{
					return null;
				}
			}
			set
			{
				m_proxyJid = new Jid(value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the user has discovered the proxy to use.
		/// </summary>
		/// <value><c>true</c> if [proxy discovered]; otherwise, <c>false</c>.</value>
		[SimpleSerializer.SavedAttribute]
		public Boolean ProxyDiscovered { get; set; }

		/// <summary>
		/// Gets or sets the incoming connections port. 0 to disable listening for connections.
		/// </summary>
		/// <value>The incoming connections port.</value>
		[AdvancedOption]
		[VisibleOption]
		[SimpleSerializer.SavedAttribute]
		public Int32 IncomingConnectionsPort { get; set; }

		#endregion

		#region ICloneable Members

		/// <summary>
		/// This is a shallow copy. The clone and the original share SavedPresences, the conferences
		/// dictionary and the Jid instances, so SetConference on one affects both.
		/// </summary>
		public Object Clone()
		{
			return MemberwiseClone();
		}

		#endregion

		#region ISettings Members

		/// <summary>
		/// Returns true if this object is valid for saving
		/// </summary>
		public bool IsValid
		{
			get
			{
				// A JID without a user or server part cannot be saved.
				if (Jid == null || Jid.User == null || Jid.Server == null)
				{
					return false;
				}

				try
				{
					// A server string with more than one colon leaves no port.
					if (m_connectPort == null)
					{
						return false;
					}
					// Int32.Parse accepts any Int32 value, including 0 and negative numbers; the
					// port range is not checked.
					Int32.Parse(m_connectPort);
					return true;
				}
				catch (OverflowException)
				{
					return false;
				}
				catch (FormatException)
				{
					return false;
				}
			}
		}

		#endregion

		#region Saved Presences

		/// <summary>
		/// Gets or sets the saved presences for this account - the last X presences that the
		/// user has already entered on this account.
		/// </summary>
		/// <value>The saved presences.</value>
		public List<PresenceListItem> SavedPresences { get; set; }

		/// <summary>
		/// Gets or sets the saved presences (used for serialisation only).
		/// </summary>
		/// <remarks>To modify this property, use the SavedPresences property of
		/// the <see cref="UserStatus"/> object associated with this account settings object.</remarks>
		/// <value>The saved presences.</value>
		[SimpleSerializer.DeepSaveAttribute]
		public PresenceListItem[] SavedPresencesArray
		{
			get
			{
				// SavedPresences must not be null when saving. Each element is deep-saved, so on
				// load PresenceListItem is rebuilt through its parameterless constructor.
				return SavedPresences.ToArray();
			}
			set
			{
				SavedPresences = new List<PresenceListItem>(value);
				// Make sure we only have MaxSavedPresences, even if someone is playing around
				// with the saved settings.
				if (SavedPresences.Count > MaxSavedPresences)
				{
					// The first MaxSavedPresences entries in file order are kept and the rest are
					// dropped.
					SavedPresences.RemoveRange(MaxSavedPresences, SavedPresences.Count - MaxSavedPresences);
				}
			}
		}

		#endregion

		#region Conferences

		/// <summary>
		/// Returns true if this account is a conference 
		/// </summary>
		/// <param name="contact">The JID of the contact.</param>
		/// <returns>true if this is a conference; otherwise, false.</returns>
		public bool IsConference(Jid contact)
		{
			// Equality of keys is decided by JabberConnection.JidComparer, not by the Jid
			// instance.
			return conferences.ContainsKey(contact);
		}

		/// <summary>
		/// Marks this account as a conference or not.
		/// </summary>
		/// <param name="contact">The JID of the contact.</param>
		/// <param name="isConference">true to mark the contact as a conference; otherwise, false.</param>
		public void SetConference(Jid contact, bool isConference)
		{
			// The dictionary serves as a set; its values are always null.
			if (isConference && !conferences.ContainsKey(contact))
			{
				conferences.Add(contact, null);
			}
			else if (!isConference && conferences.ContainsKey(contact))
			{
				conferences.Remove(contact);
			}
		}

		/// <summary>
		/// Gets or sets the conferences as an array of strings representing the JIDs of
		/// conferences (used for serialisation only).
		/// </summary>
		/// <remarks>To modify this, use the <see cref="SetConference"/> method.</remarks>
		/// <value>The conferences array.</value>
		[SimpleSerializer.SavedAttribute]
		public string[] ConferencesArray
		{
			get
			{
				string[] conferencesArray = new string[conferences.Count];
				int i = 0;
				foreach (Jid contact in conferences.Keys)
				{
					// Only the bare JID is stored, so any resource is dropped when saved.
					conferencesArray[i++] = contact.Bare;
				}
				return conferencesArray;
			}
			set
			{
				// The old entries are cleared first. The indexer is used instead of Add so that
				// duplicate entries in the file collapse instead of throwing.
				conferences.Clear();
				foreach (string contact in value)
				{
					conferences[new Jid(contact)] = null;
				}
			}
		}
		/// <summary>
		/// A field initializer runs before the constructor, so the dictionary exists before
		/// ConferencesArray can be loaded.
		/// </summary>
		private Dictionary<Jid, object> conferences = new Dictionary<Jid, object>(JabberConnection.JidComparer);

		#endregion

		/// <summary>
		/// Gets or sets the connection bytes.
		/// </summary>
		/// <value>The connection bytes.</value>
		[SimpleSerializer.SavedAttribute]
		public long ConnectionBytes { get; set; }
	}

}
