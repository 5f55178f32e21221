// Stands in for agsXMPP (the XMPP library): feature negotiation (XEP-0020).
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.x.data;

namespace agsXMPP.protocol.extensions.featureneg
{
	public class FeatureNeg : Element
	{
		public FeatureNeg()
		{
			TagName = "feature";
			Namespace = Uri.FEATURE_NEG;
		}

		public Data Data
		{
			get { return SelectSingleElement(typeof(Data)) as Data; }
			set { RemoveTag(typeof(Data)); if (value != null) AddChild(value); }
		}
	}
}
