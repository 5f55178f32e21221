using System;
using agsXMPP.Factory;
using agsXMPP.Xml.Dom;

namespace CalvaVan.IM.Gmail
{
	/// <summary>
	/// The mail query of Google's mail notification (google:mail:notify), sent in an iq get to the
	/// account's bare JID; the reply carries a <see cref="Mailbox"/>. Times are milliseconds since 1970 (UTC).
	/// </summary>
	public class Query : Element
	{
		internal const string NAMESPACE = "google:mail:notify";
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		static Query()
		{
			ElementFactory.AddElementType("query", NAMESPACE, typeof(Query));
			ElementFactory.AddElementType("mailbox", NAMESPACE, typeof(Mailbox));
			ElementFactory.AddElementType("new-mail", NAMESPACE, typeof(NewMail));
		}

		/// <summary>Registers the mail elements with the element factory (the static constructor
		/// does it), so that received stanzas carry them typed.</summary>
		public static void Register()
		{
		}

		public Query()
		{
			TagName = "query";
			Namespace = NAMESPACE;
		}

		/// <summary>Only mail newer than this is counted.</summary>
		public DateTime NewerThanTime
		{
			set { SetAttribute("newer-than-time", (long)(value.ToUniversalTime() - Epoch).TotalMilliseconds); }
		}

		internal static DateTime ToTime(long milliseconds)
		{
			return Epoch.AddMilliseconds(milliseconds);
		}
	}
}
