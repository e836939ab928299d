/*
 * Turns System.Drawing images and icons into NSImage by scaling them to the given size and passing
 * PNG bytes through NSData; a null input gives null.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

using Foundation;
using AppKit;

namespace Tray_Mac
{
	public static class ImageManipulation
	{
		public static NSImage ImageToNSImage (Image image, int width, int height)
		{
			if (image == null) {
				return null;
			}

			// The bitmap is stretched to exactly width by height, so the aspect ratio is not kept.
			using (var bitmap = new Bitmap (image, width, height))
			using (var stream = new MemoryStream ()) {
				bitmap.Save (stream, ImageFormat.Png);
				return new NSImage (NSData.FromArray (stream.ToArray ()));
			}
		}

		public static NSImage IconToNSImage (Icon icon, int width, int height)
		{
			if (icon == null) {
				return null;
			}

			using (Bitmap bitmap = icon.ToBitmap ()) {
				return ImageToNSImage (bitmap, width, height);
			}
		}
	}
}
