// Stands in for agsXMPP (the XMPP library): sends IQs and calls back with the reply of the same id.
using System.Collections.Generic;
using agsXMPP.protocol.client;

namespace agsXMPP
{
	public class IqGrabber
	{
		private readonly Dictionary<string, KeyValuePair<IqCB, object>> m_grabbing = new Dictionary<string, KeyValuePair<IqCB, object>>();
		private XmppClientConnection m_connection;

		public IqGrabber(XmppClientConnection connection)
		{
			m_connection = connection;
		}

		/// <summary>Sends iq (giving it an id if it has none); the result or error with that id goes
		/// to cb with cbArg, on the reader thread, before OnIq.</summary>
		public void SendIq(IQ iq, IqCB cb, object cbArg)
		{
			if (iq.Id == null) {
				iq.GenerateId();
			}
			if (cb != null) {
				lock (m_grabbing) {
					m_grabbing[iq.Id] = new KeyValuePair<IqCB, object>(cb, cbArg);
				}
			}
			m_connection.Send(iq);
		}

		internal void Handle(IQ iq)
		{
			if (iq.Id == null || (iq.Type != IqType.result && iq.Type != IqType.error)) {
				return;
			}
			KeyValuePair<IqCB, object> entry;
			lock (m_grabbing) {
				if (!m_grabbing.TryGetValue(iq.Id, out entry)) {
					return;
				}
				m_grabbing.Remove(iq.Id);
			}
			entry.Key(this, iq, entry.Value);
		}
	}
}
