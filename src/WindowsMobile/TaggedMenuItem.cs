using System.Windows.Forms;

namespace CalvaVan.WindowsMobile
{
	/// <summary>
	/// A MenuItem that carries a typed Tag.
	/// </summary>
	public class TaggedMenuItem<T> : MenuItem
	{
		private T m_tag;

		public new T Tag
		{
			get { return m_tag; }
			set { m_tag = value; }
		}
	}
}
