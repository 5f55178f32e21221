using System;
using agsXMPP.Xml.Dom;

namespace CalvaVan.IM.Gmail
{
	/// <summary>The reply to a mail <see cref="Query"/>: how many mails matched it.</summary>
	public class Mailbox : Element
	{
		public Mailbox()
		{
			TagName = "mailbox";
			Namespace = Query.NAMESPACE;
		}

		/// <summary>The time of the reply, to be asked as newer-than-time next.</summary>
		public DateTime ResultTime
		{
			get { return Query.ToTime(GetAttributeLong("result-time")); }
		}

		public int TotalMatched
		{
			get { return GetAttributeInt("total-matched"); }
		}

		/// <summary>Whether TotalMatched is an estimate.</summary>
		public bool TotalEstimate
		{
			get { return GetAttributeBool("total-estimate"); }
		}

		/// <summary>The address of the mailbox in a browser.</summary>
		public string Uri
		{
			get { return GetAttribute("url"); }
		}
	}
}
