using System.Windows.Forms;

namespace CalvaVan.WindowsMobile
{
	public static class ControlsUtility
	{
		/// <summary>
		/// Returns a new separator line for a menu.
		/// </summary>
		public static MenuItem SeparatorMenuItem()
		{
			return new MenuItem("-");
		}
	}
}
