/*
 * Loads an image file through the shell's SHLoadImageFile into a bitmap handle, wraps that handle
 * in an Image and returns a clone, so the wrapper and the native handle can both be freed before
 * returning.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;

namespace CalvaVan.WindowsMobile
{
	public class ImageLoader
	{
		[DllImport("aygshell", SetLastError = true)]
		private static extern IntPtr SHLoadImageFile(string fileName);
		[DllImport("coredll")]
		private static extern bool DeleteObject(IntPtr obj);

		static public Image FromFile(string fileName)
		{
			IntPtr imageHandle = SHLoadImageFile(fileName);
			Image origImage = System.Drawing.Image.FromHbitmap(imageHandle);
			Image clone = (Image)origImage.Clone();
			origImage.Dispose();
			DeleteObject(imageHandle);
			return clone;
		}
	}
}
