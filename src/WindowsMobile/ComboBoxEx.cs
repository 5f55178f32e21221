using System.Windows.Forms;

namespace CalvaVan.WindowsMobile
{
	public class ComboBoxEx : ComboBox
	{
		/// <summary>
		/// Gets whether the drop-down list is open.
		/// </summary>
		public bool Dropped
		{
			get { return DroppedDown; }
		}
	}
}
