// Part of the VoiceRecorder replacement: the live level view of Say's Record tab.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using VoiceRecorder.Audio;

namespace VoiceRecorder.Core
{
	/// <summary>
	/// Draws the peaks that its SampleAggregator reports as one polygon, highest samples along the
	/// top and lowest along the bottom, starting over at the left once the width is filled.
	/// </summary>
	public class PolygonWaveFormControl : UserControl
	{
		private const double XStep = 2;
		private readonly Polygon polygon = new Polygon { Fill = Brushes.SteelBlue };
		private readonly List<double> maxima = new List<double>();
		private readonly List<double> minima = new List<double>();
		private SampleAggregator sampleAggregator;

		public PolygonWaveFormControl()
		{
			Content = polygon;
			ClipToBounds = true;
		}

		public SampleAggregator SampleAggregator
		{
			get => sampleAggregator;
			set
			{
				if (sampleAggregator != null)
				{
					sampleAggregator.MaximumCalculated -= OnMaximumCalculated;
				}
				sampleAggregator = value;
				if (sampleAggregator != null)
				{
					sampleAggregator.MaximumCalculated += OnMaximumCalculated;
				}
			}
		}

		private void OnMaximumCalculated(object sender, MaxSampleEventArgs e)
		{
			// Peaks come from the capture thread.
			Dispatcher.BeginInvoke(new System.Action(() =>
			{
				if (!IsEnabled)
				{
					return;
				}
				if ((maxima.Count + 1) * XStep > ActualWidth)
				{
					Reset();
				}
				maxima.Add(e.MaxSample);
				minima.Add(e.MinSample);
				Redraw();
			}));
		}

		private void Redraw()
		{
			double middle = ActualHeight / 2;
			var points = new PointCollection();
			for (int i = 0; i < maxima.Count; i++)
			{
				points.Add(new Point(i * XStep, middle - maxima[i] * middle));
			}
			for (int i = minima.Count - 1; i >= 0; i--)
			{
				points.Add(new Point(i * XStep, middle - minima[i] * middle));
			}
			polygon.Points = points;
		}

		public void Reset()
		{
			maxima.Clear();
			minima.Clear();
			polygon.Points = new PointCollection();
		}
	}
}
