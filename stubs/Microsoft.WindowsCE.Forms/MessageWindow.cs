// Stands in for the Compact Framework's Microsoft.WindowsCE.Forms.MessageWindow and Message: a hidden
// native window that receives window messages. No window exists here, so Hwnd is zero and no message
// ever arrives at WndProc.
using System;

namespace Microsoft.WindowsCE.Forms
{
	public struct Message
	{
		public int Msg { get; set; }
		public IntPtr WParam { get; set; }
		public IntPtr LParam { get; set; }
	}

	public class MessageWindow
	{
		public IntPtr Hwnd
		{
			get { return IntPtr.Zero; }
		}

		protected virtual void WndProc(ref Message m)
		{
		}
	}
}
