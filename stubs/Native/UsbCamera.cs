// Plain stand-in for the USB reading camera and its DirectShow layer (a device, not rebuilt):
// one device that draws a test page at the chosen format's size, so that the program's camera
// code runs. It does not touch the battery or WMI checks.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using Native.DirectShow;

namespace Native.DirectShow
{
	public enum CameraControlProperty { Pan, Tilt, Roll, Zoom, Exposure, Iris, Focus }

	public enum VideoProcAmpProperty { Brightness, Contrast, Hue, Saturation, Sharpness, Gamma, ColorEnable, WhiteBalance, BacklightCompensation, Gain }

	public enum CameraControlFlags { Auto = 1, Manual = 2 }
}

namespace Native
{
	public class UsbCamera
	{
		private const double FramesPerSecond = 15;

		// Entries 0, 2, 4, 6 and 8 are the sizes the program looks for; each odd entry repeats the
		// even one before it, as a camera lists one size in two encodings.
		private static readonly Size[] Sizes =
		{
			new Size(4656, 3496), new Size(4208, 3120), new Size(3264, 2448), new Size(2592, 1944),
			new Size(2320, 1304), new Size(2560, 1440), new Size(1920, 1080), new Size(640, 480),
		};

		public class VideoFormat
		{
			public Size Size { get; set; }
		}

		public static string[] FindDevices()
		{
			return new[] { "Reading camera (stand-in)" };
		}

		public static VideoFormat[] GetVideoFormat(int index)
		{
			if (index != 0)
			{
				throw new ArgumentOutOfRangeException(nameof(index));
			}
			var formats = new VideoFormat[Sizes.Length * 2];
			for (int i = 0; i < formats.Length; i++)
			{
				formats[i] = new VideoFormat { Size = Sizes[i / 2] };
			}
			return formats;
		}

		private readonly VideoFormat format;
		private readonly Stopwatch stopwatch = new Stopwatch();
		private Bitmap page;

		public PropertyItems Properties { get; } = new PropertyItems();

		public UsbCamera(int index, VideoFormat format)
		{
			GetVideoFormat(index);
			this.format = format;
		}

		public void Start()
		{
			page = DrawPage(format.Size);
			stopwatch.Restart();
		}

		public void Release()
		{
			stopwatch.Stop();
		}

		public uint GetUpdateCount() => (uint)(stopwatch.Elapsed.TotalSeconds * FramesPerSecond);

		public double GetSampleTime() => GetUpdateCount() / FramesPerSecond;

		public int GetLockFailCount() => 0;

		/// <summary>
		/// A new frame each call: the test page with the frame number written on it. Locked, as
		/// the camera loop and the focus sweep both take frames.
		/// </summary>
		public Bitmap GetBitmap()
		{
			Size size = format.Size;
			Bitmap frame;
			lock (page)
			{
				frame = page.Clone(new Rectangle(Point.Empty, size), PixelFormat.Format24bppRgb);
			}
			using (Graphics g = Graphics.FromImage(frame))
			using (Font font = new Font(FontFamily.GenericMonospace, size.Height / 40f))
			{
				g.DrawString("frame " + GetUpdateCount(), font, Brushes.DarkRed, size.Width / 20f, size.Height / 20f);
			}
			return frame;
		}

		private static Bitmap DrawPage(Size size)
		{
			var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb);
			using (Graphics g = Graphics.FromImage(bitmap))
			using (Font title = new Font(FontFamily.GenericSerif, size.Height / 20f, FontStyle.Bold))
			using (Font text = new Font(FontFamily.GenericSerif, size.Height / 50f))
			{
				g.Clear(Color.FromArgb(245, 240, 225));
				g.DrawString("Camera stand-in " + size.Width + "x" + size.Height, title, Brushes.Black, size.Width / 20f, size.Height / 8f);
				for (int line = 0; line < 20; line++)
				{
					g.DrawString(line + 1 + ". The quick brown fox jumps over the lazy dog.", text, Brushes.Black,
						size.Width / 20f, size.Height / 4f + line * size.Height / 30f);
				}
				g.FillRectangle(Brushes.SteelBlue, size.Width * 2 / 3, size.Height / 4, size.Width / 4, size.Height / 4);
			}
			return bitmap;
		}

		public class PropertyItems
		{
			private readonly Dictionary<Enum, Property> items = new Dictionary<Enum, Property>
			{
				{ CameraControlProperty.Focus, new Property(0, 1023, 1, 68) },
				{ CameraControlProperty.Exposure, new Property(-13, -1, 1, -6) },
				{ VideoProcAmpProperty.Brightness, new Property(-64, 64, 1, 0) },
				{ VideoProcAmpProperty.Contrast, new Property(0, 64, 1, 32) },
				{ VideoProcAmpProperty.Hue, new Property(-40, 40, 1, 0) },
				{ VideoProcAmpProperty.Saturation, new Property(0, 128, 1, 64) },
				{ VideoProcAmpProperty.Sharpness, new Property(0, 14, 1, 6) },
				{ VideoProcAmpProperty.Gamma, new Property(72, 500, 1, 100) },
				{ VideoProcAmpProperty.ColorEnable, new Property(0, 1, 1, 1) },
				{ VideoProcAmpProperty.WhiteBalance, new Property(2800, 6500, 1, 4600) },
				{ VideoProcAmpProperty.BacklightCompensation, new Property(0, 2, 1, 1) },
				{ VideoProcAmpProperty.Gain, new Property(0, 100, 1, 0) },
			};

			public Property this[CameraControlProperty property] => items[property];

			public Property this[VideoProcAmpProperty property] => items[property];

			/// <summary>
			/// One camera setting; it keeps the last value and mode set, within Min and Max.
			/// </summary>
			public class Property
			{
				private int value;
				private CameraControlFlags flags = CameraControlFlags.Manual;

				public int Min { get; }
				public int Max { get; }
				public int Step { get; }
				public int Default { get; }

				public Property(int min, int max, int step, int @default)
				{
					Min = min;
					Max = max;
					Step = step;
					Default = value = @default;
				}

				public int GetValue() => value;

				public void SetValue(CameraControlFlags flags, int value)
				{
					this.flags = flags;
					this.value = Math.Max(Min, Math.Min(Max, value));
				}

				public override string ToString() =>
					$"Min={Min}, Max={Max}, Step={Step}, Default={Default}, Value={value}, Flags={flags}";
			}
		}
	}
}
