// Stands in for agsXMPP (the XMPP library): a Jabber ID, user@server/resource.
using System;

namespace agsXMPP
{
	public class Jid
	{
		public Jid(string jid)
		{
			if (jid == null) {
				return;
			}
			int slash = jid.IndexOf('/');
			if (slash >= 0) {
				Resource = jid.Substring(slash + 1);
				jid = jid.Substring(0, slash);
			}
			int at = jid.IndexOf('@');
			if (at >= 0) {
				User = jid.Substring(0, at);
				jid = jid.Substring(at + 1);
			}
			Server = jid;
		}

		public Jid(string user, string server, string resource)
		{
			User = user;
			Server = server;
			Resource = resource;
		}

		public string User { get; set; }

		public string Server { get; set; }

		public string Resource { get; set; }

		/// <summary>user@server (or server) without the resource.</summary>
		public string Bare
		{
			get { return string.IsNullOrEmpty(User) ? Server : User + "@" + Server; }
		}

		public override string ToString()
		{
			return string.IsNullOrEmpty(Resource) ? Bare : Bare + "/" + Resource;
		}

		public override bool Equals(object obj)
		{
			Jid other = obj as Jid;
			return other != null && string.Equals(ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			return ToString().ToLowerInvariant().GetHashCode();
		}
	}
}
