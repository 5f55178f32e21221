// Stands in for agsXMPP (the XMPP library): SOCKS5 bytestreams (XEP-0065).
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;

namespace agsXMPP.protocol.extensions.bytestreams
{
	/// <summary>
	/// Builds XEP-0065 iqs: each ByteStreamIq starts with a fresh id and an empty query that holds
	/// stream hosts, the streamhost-used reply or an activate request. Per XEP-0065, activate is
	/// sent to a proxy with the target JID as text.
	/// </summary>
	public class ByteStreamIq : IQ
	{
		public ByteStreamIq()
		{
			base.Query = new ByteStream();
			GenerateId();
		}

		public ByteStreamIq(IqType type) : this()
		{
			Type = type;
		}

		public ByteStreamIq(IqType type, Jid to) : this(type)
		{
			To = to;
		}

		public new ByteStream Query
		{
			get { return (ByteStream)SelectSingleElement(typeof(ByteStream)); }
		}
	}

	public class ByteStream : Element
	{
		public ByteStream()
		{
			TagName = "query";
			Namespace = Uri.BYTESTREAMS;
		}

		public string Sid
		{
			get { return GetAttribute("sid"); }
			set { SetAttribute("sid", value); }
		}

		public StreamHost[] GetStreamHosts()
		{
			return SelectElements<StreamHost>().ToArray();
		}

		public StreamHost AddStreamHost(Jid jid, string host, int port)
		{
			StreamHost h = new StreamHost(jid, host, port);
			AddChild(h);
			return h;
		}

		public StreamHostUsed StreamHostUsed
		{
			get { return SelectSingleElement(typeof(StreamHostUsed)) as StreamHostUsed; }
			set { RemoveTag(typeof(StreamHostUsed)); if (value != null) AddChild(value); }
		}

		public Activate Activate
		{
			get { return SelectSingleElement(typeof(Activate)) as Activate; }
			set { RemoveTag(typeof(Activate)); if (value != null) AddChild(value); }
		}
	}

	public class StreamHost : Element
	{
		public StreamHost()
		{
			TagName = "streamhost";
			Namespace = Uri.BYTESTREAMS;
		}

		public StreamHost(Jid jid, string host, int port) : this()
		{
			Jid = jid;
			Host = host;
			Port = port;
		}

		public Jid Jid
		{
			get { return GetAttributeJid("jid"); }
			set { SetAttribute("jid", value); }
		}

		public string Host
		{
			get { return GetAttribute("host"); }
			set { SetAttribute("host", value); }
		}

		public int Port
		{
			get { return GetAttributeInt("port"); }
			set { SetAttribute("port", value); }
		}
	}

	public class StreamHostUsed : Element
	{
		public StreamHostUsed()
		{
			TagName = "streamhost-used";
			Namespace = Uri.BYTESTREAMS;
		}

		public StreamHostUsed(Jid jid) : this()
		{
			Jid = jid;
		}

		public Jid Jid
		{
			get { return GetAttributeJid("jid"); }
			set { SetAttribute("jid", value); }
		}
	}

	/// <summary>The activate element; its text is the target JID.</summary>
	public class Activate : Element
	{
		public Activate()
		{
			TagName = "activate";
			Namespace = Uri.BYTESTREAMS;
		}

		public Activate(Jid jid) : this()
		{
			Jid = jid;
		}

		public Jid Jid
		{
			get { return Value.Length == 0 ? null : new Jid(Value); }
			set { Value = value == null ? null : value.ToString(); }
		}
	}
}
