/*
 * Shows saved files in a list box that is bound to an observable collection, so Add and Remove
 * show at once. Each entry keeps its full path and shows the file name without its extension.
 * Double-clicks and delete requests are raised as events that carry the selected entry's path. The
 * view deletes nothing itself, so a listener must call Remove.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Say
{
    /// <summary>
    /// One saved file of the list; a change of either property shows at once.
    /// </summary>
    public class FileListItem : INotifyPropertyChanged
    {
        private string fullPath;
        private string displayName;

        public string FullPath
        {
            get { return fullPath; }
            // Raised on every set, even when the value is unchanged.
            set { fullPath = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FullPath))); }
        }

        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName))); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public partial class FileListView : UserControl
    {
        private readonly ObservableCollection<FileListItem> files = new ObservableCollection<FileListItem>();

        public event Action<string> FileMouseDoubleClick;
        public event Action<string> FileDeleteRequested;

        public FileListView()
        {
            InitializeComponent();
            listBox.ItemsSource = files;
        }

        /// <summary>
        /// There is no duplicate check: adding one path twice gives two entries, and Remove then
        /// drops only the first.
        /// </summary>
        public void Add(string path)
        {
            files.Add(new FileListItem { FullPath = path, DisplayName = Path.GetFileNameWithoutExtension(path) });
        }

        public void Remove(string path)
        {
            var file = GetFileByPath(path);
            if (file != null) files.Remove(file);
        }

        public FileListItem GetFileByPath(string path)
        {
            // Paths match by exact, case-sensitive string equality, so two spellings of one file's
            // path do not match.
            return files.FirstOrDefault(x => x.FullPath == path);
        }

        private void listBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Uses the current selection rather than the item under the pointer, so a double-click
            // that lands outside every entry can still report the entry selected earlier.
            if (listBox.SelectedItem is FileListItem file) FileMouseDoubleClick?.Invoke(file.FullPath);
        }

        private void listBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete) RequestDelete();
        }

        private void deleteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            RequestDelete();
        }

        private void RequestDelete()
        {
            // With nothing selected, no event is raised.
            if (listBox.SelectedItem is FileListItem file) FileDeleteRequested?.Invoke(file.FullPath);
        }
    }
}
