// Stands in for agsXMPP (the XMPP library): the SI file transfer profile (XEP-0096).
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.extensions.filetransfer
{
	public class File : Element
	{
		public File()
		{
			TagName = "file";
			Namespace = Uri.SI_FILE_TRANSFER;
		}

		public File(string name, long size) : this()
		{
			Name = name;
			Size = size;
		}

		public string Name
		{
			get { return GetAttribute("name"); }
			set { SetAttribute("name", value); }
		}

		public long Size
		{
			get { return GetAttributeLong("size"); }
			set { SetAttribute("size", value); }
		}

		public string Description
		{
			get { return GetTag("desc"); }
		}
	}
}
