using System.Drawing;
using System.Resources;

namespace CalvaVan.IM.UI.Properties
{
	/// <summary>
	/// The program's images, built from Resources.resx by Resources.targets. RosterForm reads the
	/// presence images by name ("Online16") from the same resource set.
	/// </summary>
	internal class Resources
	{
		private static ResourceManager resourceMan;

		internal static ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null) {
					resourceMan = new ResourceManager("CalvaVan.IM.UI.Properties.Resources", typeof(Resources).Assembly);
				}
				return resourceMan;
			}
		}

		/// <summary>
		/// The icon of the program's notifications.
		/// </summary>
		internal static Icon Notification
		{
			get { return (Icon)ResourceManager.GetObject("Notification"); }
		}
	}
}
