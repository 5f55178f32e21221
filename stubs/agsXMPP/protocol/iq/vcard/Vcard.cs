// Stands in for agsXMPP (the XMPP library): vcard-temp (XEP-0054).
using System;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;

namespace agsXMPP.protocol.iq.vcard
{
	public class VcardIq : IQ
	{
		public VcardIq()
		{
			Vcard = new Vcard();
			GenerateId();
		}

		public VcardIq(IqType type) : this()
		{
			Type = type;
		}

		public VcardIq(IqType type, Jid to) : this(type)
		{
			To = to;
		}
	}

	public class Vcard : Element
	{
		public Vcard()
		{
			TagName = "vCard";
			Namespace = Uri.VCARD;
		}

		public string Fullname
		{
			get { return GetTag("FN"); }
			set { SetTag("FN", value); }
		}

		public string Nickname
		{
			get { return GetTag("NICKNAME"); }
			set { SetTag("NICKNAME", value); }
		}

		public Name Name
		{
			get { return SelectSingleElement(typeof(Name)) as Name; }
		}

		public Photo Photo
		{
			get { return SelectSingleElement(typeof(Photo)) as Photo; }
		}
	}

	/// <summary>The N element.</summary>
	public class Name : Element
	{
		public Name()
		{
			TagName = "N";
			Namespace = Uri.VCARD;
		}

		public string Family
		{
			get { return GetTag("FAMILY"); }
		}

		public string Given
		{
			get { return GetTag("GIVEN"); }
		}

		public string Middle
		{
			get { return GetTag("MIDDLE"); }
		}
	}

	/// <summary>The PHOTO element: the image bytes (BINVAL, base64).</summary>
	public class Photo : Element
	{
		public Photo()
		{
			TagName = "PHOTO";
			Namespace = Uri.VCARD;
		}

		/// <summary>The image data, or null when there is none or it is not valid base64.</summary>
		public byte[] Binval
		{
			get
			{
				string s = GetTag("BINVAL");
				if (string.IsNullOrEmpty(s)) {
					return null;
				}
				try {
					return Convert.FromBase64String(s.Trim());
				} catch (FormatException) {
					return null;
				}
			}
		}
	}
}
