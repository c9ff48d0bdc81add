/*
 * Displays a captured bitmap and lets the user draw masks over it. called_from_crop_mode takes
 * over the bitmap, shows a PNG copy of it, removes earlier masks and sets a timestamped title. A
 * left-button drag shows a preview rectangle and, on release, adds a mask if both sides reach
 * MIN_MASK_SIZE. A click on an existing mask is handled by that mask and starts no drag.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace MemoryMask
{
	/// <summary>
	/// Shows a cropped image to study: dragging over it adds a mask, clicking a mask uncovers or
	/// covers it.
	/// </summary>
	public partial class MemoryMaskControl : UserControl, IDisposable
	{
		private const string TITLE = "메모리 마스크";
		/// <summary>
		/// A drag narrower or shorter than this adds no mask, so a plain click adds nothing.
		/// </summary>
		private const double MIN_MASK_SIZE = 3;

		private Bitmap bitmap;
		private System.Windows.Point dragStart;
		private string title = TITLE;

		public event Action<string> TitleChanged;

		public string Title
		{
			get => title;
			private set
			{
				// Setting the same title again raises no event.
				if (title == value) return;
				title = value;
				TitleChanged?.Invoke(title);
			}
		}

		public MemoryMaskControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Takes over the cropped image; the one before is disposed and its masks removed.
		/// </summary>
		public void called_from_crop_mode(Bitmap bitmap)
		{
			// The previous bitmap is disposed here, so a caller must not use it after handing over
			// a new one.
			this.bitmap?.Dispose();
			this.bitmap = bitmap;

			var source = new BitmapImage();
			using (var stream = new MemoryStream())
			{
				bitmap.Save(stream, ImageFormat.Png);
				stream.Position = 0;
				source.BeginInit();
				// OnLoad decodes the image at EndInit, so it stays valid after the stream is
				// disposed.
				source.CacheOption = BitmapCacheOption.OnLoad;
				source.StreamSource = stream;
				source.EndInit();
			}
			image.Source = source;
			imageGrid.Width = bitmap.Width;
			imageGrid.Height = bitmap.Height;
			// Clearing also removes the drag preview, so it is added back for the next drag to
			// show.
			maskCanvas.Children.Clear();
			maskCanvas.Children.Add(dragRectangle);
			hintText.Visibility = Visibility.Hidden;

			// The title ends in local time: a two-digit year, month and day, an underscore, then
			// 24-hour hours, minutes and seconds.
			Title = TITLE + " - capture_" + DateTime.Now.ToString("yyMMdd_HHmmss");
		}

		private void maskCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			dragStart = e.GetPosition(maskCanvas);
			PlaceRectangle(dragRectangle, dragStart, dragStart);
			dragRectangle.Visibility = Visibility.Visible;
			// Capture keeps move and release events coming even when the pointer leaves the
			// canvas.
			maskCanvas.CaptureMouse();
		}

		private void maskCanvas_MouseMove(object sender, MouseEventArgs e)
		{
			if (maskCanvas.IsMouseCaptured)
			{
				PlaceRectangle(dragRectangle, dragStart, e.GetPosition(maskCanvas));
			}
		}

		private void maskCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (!maskCanvas.IsMouseCaptured) return;

			maskCanvas.ReleaseMouseCapture();
			dragRectangle.Visibility = Visibility.Collapsed;
			if (dragRectangle.Width >= MIN_MASK_SIZE && dragRectangle.Height >= MIN_MASK_SIZE)
			{
				var mask = new RectangleControl(RectangleControl.ImportantBrush);
				PlaceRectangle(mask, dragStart, e.GetPosition(maskCanvas));
				maskCanvas.Children.Add(mask);
			}
		}

		private static void PlaceRectangle(FrameworkElement element, System.Windows.Point a, System.Windows.Point b)
		{
			// Handles any drag direction: from (50,40) to (20,60) gives left 20, top 40, width 30
			// and height 20.
			Canvas.SetLeft(element, Math.Min(a.X, b.X));
			Canvas.SetTop(element, Math.Min(a.Y, b.Y));
			element.Width = Math.Abs(a.X - b.X);
			element.Height = Math.Abs(a.Y - b.Y);
		}

		public void Dispose()
		{
			bitmap?.Dispose();
			bitmap = null;
		}
	}
}
