// Stands in for the Compact Framework's Microsoft.WindowsCE.Forms notification event types (the
// balloon of a Windows Mobile shell notification).
using System;

namespace Microsoft.WindowsCE.Forms
{
	public delegate void BalloonChangedEventHandler(object sender, BalloonChangedEventArgs balevent);

	public class BalloonChangedEventArgs : EventArgs
	{
		private bool m_visible;

		public BalloonChangedEventArgs(bool visible)
		{
			m_visible = visible;
		}

		public bool Visible
		{
			get { return m_visible; }
		}
	}

	public delegate void ResponseSubmittedEventHandler(object sender, ResponseSubmittedEventArgs respevent);

	public class ResponseSubmittedEventArgs : EventArgs
	{
		private string m_response;

		public ResponseSubmittedEventArgs(string response)
		{
			m_response = response;
		}

		public string Response
		{
			get { return m_response; }
		}
	}
}
