using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace System.Windows.Controls
{
	/// <summary>
	/// One mask of the memory mask view: it covers its area with its brush, a click uncovers it
	/// and the next click covers it again.
	/// </summary>
	public class RectangleControl : UserControl
	{
		/// <summary>
		/// Masks the user draws. Shared and unfrozen, so the settings panel recolours every mask.
		/// </summary>
		public static SolidColorBrush ImportantBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x68, 0x15));

		/// <summary>
		/// Masks over recognised text; keeps this colour until the settings panel sets one.
		/// </summary>
		public static SolidColorBrush OCRedBrush = new SolidColorBrush(Color.FromRgb(0x3C, 0x8D, 0xDC));

		private readonly Rectangle rectangle;
		private readonly Brush brush;

		private bool covered = true;

		public RectangleControl(Brush brush)
		{
			this.brush = brush;
			rectangle = new Rectangle { Fill = brush, Stroke = brush, StrokeThickness = 2 };
			Content = rectangle;
			Cursor = Cursors.Hand;
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			// Handled, so the click does not start a new mask underneath.
			e.Handled = true;
			covered = !covered;
			// Uncovered, only the outline stays; the transparent fill still takes the next click.
			rectangle.Fill = covered ? brush : Brushes.Transparent;
		}
	}
}
