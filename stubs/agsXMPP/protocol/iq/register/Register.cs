// Stands in for agsXMPP (the XMPP library): in-band registration (jabber:iq:register, XEP-0077).
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;
using agsXMPP.protocol.x.data;

namespace agsXMPP.protocol.iq.register
{
	public class RegisterIq : IQ
	{
		public RegisterIq()
		{
			base.Query = new Register();
			GenerateId();
		}

		public RegisterIq(IqType type) : this()
		{
			Type = type;
		}

		public RegisterIq(IqType type, Jid to) : this(type)
		{
			To = to;
		}

		public new Register Query
		{
			get { return (Register)SelectSingleElement(typeof(Register)); }
		}
	}

	/// <summary>The register query. Besides the named fields, any other child element
	/// (name, email, nick, ...) is a field; GetTag/SetTag reach them.</summary>
	public class Register : Element
	{
		public Register()
		{
			TagName = "query";
			Namespace = Uri.IQ_REGISTER;
		}

		public string Username
		{
			get { return GetTag("username"); }
			set { SetTag("username", value); }
		}

		public string Password
		{
			get { return GetTag("password"); }
			set { SetTag("password", value); }
		}

		/// <summary>The remove flag: cancels the registration.</summary>
		public bool RemoveAccount
		{
			get { return HasTag("remove"); }
			set
			{
				if (value) {
					SetTag("remove");
				} else {
					RemoveTag("remove");
				}
			}
		}

		/// <summary>The jabber:x:data form, or null.</summary>
		public Data Data
		{
			get { return SelectSingleElement(typeof(Data)) as Data; }
		}
	}
}
