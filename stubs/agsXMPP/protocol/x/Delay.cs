// Stands in for agsXMPP (the XMPP library): delayed delivery (jabber:x:delay, XEP-0091, and urn:xmpp:delay, XEP-0203).
using System;
using System.Globalization;
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.x
{
	public class Delay : Element
	{
		public Delay()
		{
			TagName = "x";
			Namespace = Uri.X_DELAY;
		}

		/// <summary>The time the message was sent, as local time ("yyyyMMddTHH:mm:ss" or
		/// XEP-0082 form, both UTC on the wire); DateTime.MinValue when missing.</summary>
		public DateTime Stamp
		{
			get
			{
				string s = GetAttribute("stamp");
				DateTime d;
				DateTimeStyles styles = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
				if (s != null && (DateTime.TryParseExact(s, "yyyyMMdd'T'HH:mm:ss", CultureInfo.InvariantCulture, styles, out d)
					|| DateTime.TryParse(s, CultureInfo.InvariantCulture, styles, out d))) {
					return DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime();
				}
				return DateTime.MinValue;
			}
		}
	}
}
