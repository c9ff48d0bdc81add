// Replacement of the AForge.Imaging rotation filter (the package is not served here): only the
// members Valnotor calls, written from its callers.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AForge.Imaging.Filters
{
	/// <summary>
	/// Turns an image counter-clockwise by Angle degrees, taking for each pixel the nearest source
	/// pixel. Without keepSize the result grows to hold the whole turned image.
	/// </summary>
	public class RotateNearestNeighbor
	{
		private readonly bool keepSize;

		public double Angle { get; set; }

		public RotateNearestNeighbor(double angle, bool keepSize)
		{
			Angle = angle;
			this.keepSize = keepSize;
		}

		public Bitmap Apply(Bitmap image)
		{
			PixelFormat format = image.PixelFormat == PixelFormat.Format32bppArgb || image.PixelFormat == PixelFormat.Format32bppRgb
				? image.PixelFormat : PixelFormat.Format24bppRgb;
			int bytesPerPixel = Image.GetPixelFormatSize(format) / 8;

			double radians = Angle * Math.PI / 180;
			// Rounded so that right angles give exact swaps of width and height.
			double cos = Math.Round(Math.Cos(radians), 12);
			double sin = Math.Round(Math.Sin(radians), 12);

			int width = image.Width, height = image.Height;
			int newWidth = keepSize ? width : (int)Math.Ceiling(Math.Round(width * Math.Abs(cos) + height * Math.Abs(sin), 6));
			int newHeight = keepSize ? height : (int)Math.Ceiling(Math.Round(width * Math.Abs(sin) + height * Math.Abs(cos), 6));

			Bitmap result = new Bitmap(newWidth, newHeight, format);
			BitmapData src = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, format);
			BitmapData dst = result.LockBits(new Rectangle(0, 0, newWidth, newHeight), ImageLockMode.WriteOnly, format);
			try
			{
				byte[] srcBytes = new byte[src.Stride * height];
				byte[] dstBytes = new byte[dst.Stride * newHeight];
				Marshal.Copy(src.Scan0, srcBytes, 0, srcBytes.Length);

				double srcCenterX = (width - 1) / 2.0, srcCenterY = (height - 1) / 2.0;
				double dstCenterX = (newWidth - 1) / 2.0, dstCenterY = (newHeight - 1) / 2.0;
				for (int y = 0; y < newHeight; y++)
				{
					double dy = y - dstCenterY;
					for (int x = 0; x < newWidth; x++)
					{
						double dx = x - dstCenterX;
						// Inverse of the counter-clockwise turn on a y-down image.
						int sx = (int)Math.Round(dx * cos - dy * sin + srcCenterX);
						int sy = (int)Math.Round(dx * sin + dy * cos + srcCenterY);
						if (sx < 0 || sy < 0 || sx >= width || sy >= height)
						{
							continue;
						}
						Buffer.BlockCopy(srcBytes, sy * src.Stride + sx * bytesPerPixel, dstBytes, y * dst.Stride + x * bytesPerPixel, bytesPerPixel);
					}
				}
				Marshal.Copy(dstBytes, 0, dst.Scan0, dstBytes.Length);
			}
			finally
			{
				image.UnlockBits(src);
				result.UnlockBits(dst);
			}
			return result;
		}
	}
}
