using System.Windows.Controls;
using System.Windows.Media;

namespace EmotionPlayer.Controls
{
	public partial class PathButton : UserControl
	{
		/// <summary>
		/// Forwards to the inner Path: the geometry drawn.
		/// </summary>
		public Geometry Data
		{
			get => Path.Data;
			set => Path.Data = value;
		}

		public PathButton()
		{
			InitializeComponent();
		}
	}
}
