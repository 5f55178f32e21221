// Stands in for agsXMPP (the XMPP library): message receipts (XEP-0184).
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.extensions.msgreceipts
{
	public class Request : Element
	{
		public Request()
		{
			TagName = "request";
			Namespace = Uri.MSG_RECEIPT;
		}
	}

	public class Received : Element
	{
		public Received()
		{
			TagName = "received";
			Namespace = Uri.MSG_RECEIPT;
		}
	}
}
