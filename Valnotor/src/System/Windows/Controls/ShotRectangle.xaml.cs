using System.Windows;

namespace System.Windows.Controls
{
	public partial class ShotRectangle : UserControl
	{
		/// <summary>
		/// Forwards to the inner Rectangle; a plain property, so not a binding target.
		/// </summary>
		public double StrokeThickness
		{
			get => Rectangle.StrokeThickness;
			set => Rectangle.StrokeThickness = value;
		}

		/// <summary>
		/// Forwards to the inner Rectangle, like StrokeThickness.
		/// </summary>
		public Media.Brush Stroke
		{
			get => Rectangle.Stroke;
			set => Rectangle.Stroke = value;
		}

		public ShotRectangle()
		{
			InitializeComponent();
		}
	}
}
