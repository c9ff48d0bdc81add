/*
 * Keeps marker seconds in ascending order with no duplicates and lets at most one marker be
 * checked. Every item's PropertyChanged goes to one handler, which unchecks the other items and
 * raises SelectionChanged. Clear unhooks the items, so removed items raise nothing more.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;

namespace Say
{
    /// <summary>
    /// Shows a marker's second as m:ss.
    /// </summary>
    public class SecondsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The bound value must be a boxed int; any other type throws InvalidCastException.
            return TimeSpan.FromSeconds((int)value).Format();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Markers in time order, at most one checked; SelectionChanged gives the checked second, or
    /// -1 once none is checked.
    /// </summary>
    public partial class MarkerItemsControl : UserControl
    {
        private readonly ObservableCollection<MarkerItem> items = new ObservableCollection<MarkerItem>();

        public event Action<int> SelectionChanged;

        public MarkerItemsControl()
        {
            InitializeComponent();
            itemsControl.ItemsSource = items;
        }

        public void Add(int second)
        {
            // A second that is already present is ignored.
            if (items.Any(x => x.Second == second)) return;

            var item = new MarkerItem(second);
            item.PropertyChanged += Item_PropertyChanged;
            // A linear scan to the first larger second: with 10 and 30 present, adding 20 stops at
            // index 1 and gives 10, 20, 30.
            int index = 0;
            while (index < items.Count && items[index].Second < second)
            {
                index++;
            }
            items.Insert(index, item);
        }

        public void Clear()
        {
            // Deselecting first tells the listener that the range is gone.
            DeselectAll();
            foreach (var item in items)
            {
                item.PropertyChanged -= Item_PropertyChanged;
            }
            items.Clear();
        }

        public HashSet<int> MakeHashSet()
        {
            return new HashSet<int>(items.Select(x => x.Second));
        }

        public void DeselectAll()
        {
            foreach (var item in items)
            {
                item.IsChecked = false;
            }
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change of an item lands here, not only a change of IsChecked.
            var changed = (MarkerItem)sender;
            if (changed.IsChecked)
            {
                // Each uncheck re-enters this handler, but the changed item is still checked, so
                // those calls raise nothing; SelectionChanged then fires once, with the new
                // second.
                foreach (var item in items.Where(x => x != changed))
                {
                    item.IsChecked = false;
                }
                SelectionChanged?.Invoke(changed.Second);
            }
            else if (!items.Any(x => x.IsChecked))
            {
                SelectionChanged?.Invoke(-1);
            }
        }
    }
}
