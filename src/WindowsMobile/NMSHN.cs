using System;
using System.Runtime.InteropServices;

namespace CalvaVan.WindowsMobile
{
	/// <summary>
	/// The shell's WM_NOTIFY message for a notification: NMHDR (hwndFrom, idFrom, code), then
	/// lParam, dwReturn and a union of a link text pointer, a timeout flag or a POINT.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct NMSHN
	{
		public IntPtr hwndFrom;
		public int idFrom;
		public int code;
		public int lParam;
		public int dwReturn;
		public int union1;
	}
}
