/*
 * Reports resolution choices and edits two mask colours held in RectangleControl's static brushes.
 * The constructor loads one colour from an app-data text file and the other from the shared ini.
 * Clicking a swatch copies its fill into the matching brush, and Save writes both colours back as
 * hex.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Valnotor
{
	public partial class ControlPanel : Grid
	{
		private AppData appData = new AppData("Valnotor\\memorymaskcolor.txt");
		private const string auto_mask_color = "auto_mask_color";
		private const string memorymask = "memorymask";

		public string DeviceID
		{
			set { SerialText.Text = value; }
		}

		public int SelectedIndex
		{
			get => resolCombo.SelectedIndex;
			set => resolCombo.SelectedIndex = value;
		}

		public event Action<int> ResolutionChange;

		public ControlPanel()
		{
			InitializeComponent();
			InitializeMemoryMaskColor();
			InitializeMemoryMaskColor_auto();
			// The swatches share the brush instances, so later colour changes appear in them too.
			selectedRectangle.Fill = RectangleControl.ImportantBrush;
			selectedRectangle_auto.Fill = RectangleControl.OCRedBrush;
		}

		private void InitializeMemoryMaskColor()
		{
			Color color;
			try
			{
				string hex = appData.ReadAllText();
				color = Hex2Color(hex);
			}
			catch
			{
				// A missing file, an unreadable file or malformed hex all fall back to this
				// default.
				color = Color.FromRgb(0xFF, 0x68, 0x15);
			}

			ApplyMemoryMaskColor(color);
		}
		private void InitializeMemoryMaskColor_auto()
		{
			// With no key, the brush keeps its current colour; a malformed stored value is not
			// caught here.
			if (MainWindow.ini.KeyExists(auto_mask_color, memorymask))
			{
				string hex = MainWindow.ini.Read(auto_mask_color, memorymask);
				Color color = Hex2Color(hex);

				ApplyMemoryMaskColor_auto(color);
			}
		}

		void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ResolutionChange?.Invoke(resolCombo.SelectedIndex);
		}

		private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (sender is Rectangle rectangle)
			{
				SolidColorBrush brush = (SolidColorBrush)rectangle.Fill;
				// A Tag of "auto" picks the OCR brush; any other tag, or none, picks the important
				// brush.
				if(rectangle.Tag?.ToString() == "auto")
				{
					ApplyMemoryMaskColor_auto(brush.Color);
				}
				else
				{
					ApplyMemoryMaskColor(brush.Color);
				}
			}
		}

		void ApplyMemoryMaskColor(Color color)
		{
			RectangleControl.ImportantBrush.Color = color;
		}
		void ApplyMemoryMaskColor_auto(Color color)
		{
			RectangleControl.OCRedBrush.Color = color;
		}

		/// <summary>
		/// Parses the first six characters as RR GG BB, e.g. "1a2b3c" gives 26, 43, 60, fully
		/// opaque; shorter strings throw.
		/// </summary>
		Color Hex2Color(string hex)
		{
			byte red = Convert.ToByte(hex.Substring(0, 2), 16);
			byte green = Convert.ToByte(hex.Substring(2, 2), 16);
			byte blue = Convert.ToByte(hex.Substring(4, 2), 16);

			return Color.FromRgb(red, green, blue);
		}

		private string Color2Hex(Color color)
		{
			// Writes lowercase RRGGBB without alpha, the form Hex2Color parses back.
			return $"{color.R:x2}{color.G:x2}{color.B:x2}";
		}

		public void Save()
		{
			appData.WriteAllText(Color2Hex(RectangleControl.ImportantBrush.Color));
			MainWindow.ini.Write(auto_mask_color, Color2Hex(RectangleControl.OCRedBrush.Color), memorymask);
		}
	}
}
