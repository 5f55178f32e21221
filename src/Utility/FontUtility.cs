using System.Drawing;

namespace CalvaVan.Utility
{
	public class FontUtility
	{
		/// <summary>
		/// Scale the font by the given ratio, keeping font name and style constant.
		/// </summary>
		/// <param name="font">original font</param>
		/// <param name="scale">scaling ratio</param>
		/// <returns>resulting font</returns>
		public static Font ScaleFont(Font font, double scale)
		{
			// Example: a 9 pt font with scale 1.5 becomes 13.5 pt.
			return new Font (font.Name, (float)(font.Size * scale), font.Style);
		}
	}
}
