using agsXMPP.Xml.Dom;

namespace CalvaVan.IM.Gmail
{
	/// <summary>The push (in an iq set) telling that new mail arrived.</summary>
	public class NewMail : Element
	{
		public NewMail()
		{
			TagName = "new-mail";
			Namespace = Query.NAMESPACE;
		}
	}
}
