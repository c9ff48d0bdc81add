/*
 * Turns a selected marker second into a time window around it and reports that window to
 * subscribers. OnSelectionChanged stores the selected second as the midpoint, and the radio
 * buttons set the margin on each side; while a marker is selected, changing either one raises
 * SelectionChanged again. Adding, clearing, exporting and deselecting markers are passed straight
 * to the marker control.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace Say
{
    public class TimeRange
    {
        public TimeSpan Start;
        public TimeSpan End;
        public TimeSpan Mid;

        public TimeRange(TimeSpan start, TimeSpan mid, TimeSpan end)
        {
            if (start < TimeSpan.Zero)
            {
                throw new ArgumentException("Start cannot be negative value.");
            }

            // Mid must lie between start and end; equal values pass, so a zero-length range is
            // accepted.
            if (start > mid || mid > end)
            {
                throw new ArgumentException();
            }

            Start = start;
            Mid = mid;
            End = end;
        }

        public override string ToString()
        {
            return string.Format("{0} {1} {2}", Start, Mid, End);
        }
    }

    public partial class TimeRangeSelector : UserControl, IDisposable
    {
        bool isSelected;
        /// <summary>
        /// Half-width of the window, one second until a radio button picks another.
        /// </summary>
        TimeSpan margin = TimeSpan.FromSeconds(1);
        TimeSpan mid;
    
        public event Action<TimeRange> SelectionChanged;

        public TimeRangeSelector()
        {
            InitializeComponent();
        }

        public void Add(int second)
        {
            markerItemsControl.Add(second);
        }

        public void Clear()
        {
            markerItemsControl.Clear();
        }

        public HashSet<int> MakeHashSet()
        {
            return markerItemsControl.MakeHashSet();
        }

        void UpdateTimeRange()
        {
            if (isSelected)
            {
                // Only the start is clamped at zero, so mid 2 s with margin 5 s gives 0, 2, 7 s, a
                // lopsided window that passes TimeRange's negative-start check.
                var start = mid - margin;
                if (start < TimeSpan.Zero)
                    start = TimeSpan.Zero;

                if (SelectionChanged != null)
                    SelectionChanged(new TimeRange(start, mid, mid + margin));
            }
        }

        private void markerSpanRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds its margin in whole seconds; a non-integer Tag throws here.
            var seconds = int.Parse(((RadioButton)sender).Tag.ToString());
            margin = TimeSpan.FromSeconds(seconds);
            UpdateTimeRange();
        }

        private void OnSelectionChanged(int second)
        {
            // A negative second means nothing is selected, and subscribers receive null.
            if (second >= 0)
            {
                mid = TimeSpan.FromSeconds(second);
                isSelected = true;
                UpdateTimeRange();
            }
            else
            {
                isSelected = false;
                if (SelectionChanged != null)
                    SelectionChanged(null);
            }
        }

        public void Dispose()
        {
            markerItemsControl.Clear();
        }

        public void DeselectAll()
        {
            markerItemsControl.DeselectAll();
        }
    }
}
