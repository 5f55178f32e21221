using System;
using agsXMPP.protocol.Base;

namespace CalvaVan.IM
{
	/// <summary>
	/// Carries a received message, presence or IQ.
	/// </summary>
	public class MessageEventArgs : EventArgs
	{
		public MessageEventArgs(XmppPacket message)
		{
			Message = message;
		}

		public XmppPacket Message { get; private set; }
	}
}
