// Stands in for agsXMPP (the XMPP library): stream initiation (XEP-0095).
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.extensions.featureneg;
using agsXMPP.protocol.extensions.filetransfer;

namespace agsXMPP.protocol.extensions.si
{
	/// <summary>
	/// The file child describes the offered file; the feature child negotiates the stream method.
	/// </summary>
	public class SI : Element
	{
		public SI()
		{
			TagName = "si";
			Namespace = Uri.SI;
		}

		public string Id
		{
			get { return GetAttribute("id"); }
			set { SetAttribute("id", value); }
		}

		public string MimeType
		{
			get { return GetAttribute("mime-type"); }
			set { SetAttribute("mime-type", value); }
		}

		public string Profile
		{
			get { return GetAttribute("profile"); }
			set { SetAttribute("profile", value); }
		}

		public File File
		{
			get { return SelectSingleElement(typeof(File)) as File; }
			set { RemoveTag(typeof(File)); if (value != null) AddChild(value); }
		}

		public FeatureNeg FeatureNeg
		{
			get { return SelectSingleElement(typeof(FeatureNeg)) as FeatureNeg; }
			set { RemoveTag(typeof(FeatureNeg)); if (value != null) AddChild(value); }
		}
	}
}
