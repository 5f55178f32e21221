using System.Drawing;

using CalvaVan.IM.UI;
using CalvaVan.Utility;

namespace CalvaVan.WindowsMobile
{
	public static class FontScaling
	{
		/// <summary>
		/// Returns the font scaled to the given size; each FontSize value is a percentage of
		/// the font's own size.
		/// </summary>
		public static Font SetFontSize(Font font, FontSize size)
		{
			if (size == FontSize.Normal) {
				return font;
			}
			return FontUtility.ScaleFont(font, (int)size / 100.0);
		}
	}
}
