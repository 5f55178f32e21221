using System;
using agsXMPP;

namespace CalvaVan.IM
{
	/// <summary>
	/// Names a contact whose roster entry, name or image changed.
	/// </summary>
	public class ContactEventArgs : EventArgs
	{
		public ContactEventArgs(Jid contact)
		{
			Contact = contact;
		}

		public Jid Contact { get; private set; }
	}
}
