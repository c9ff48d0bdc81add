/*
 * Modal dialog that turns the typed URL and title into a BookmarkLink, which the caller can read
 * once DialogResult is true.
 */
using BookmarksManager;
using System;
using System.Windows;
using System.Windows.Input;

namespace Say
{
    public partial class FavoriteDialog : Window
    {
        public BookmarkLink BookmarkLink { get; private set; }

        public FavoriteDialog()
        {
            InitializeComponent();
            URLTextBox.Focus();
            URLTextBox.SelectAll();
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Enter takes the same path as the add button.
            if (e.Key.Equals(Key.Return))
            {
                AddButton_Click(this, e);
            }
        }
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            Uri uri;
            try
            {
                // A relative or unparsable URL throws; its message is shown and the dialog stays
                // open.
                uri = new Uri(URLTextBox.Text);
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            var title = TitleTextBox.Text;
            // A blank title falls back to the URL's host name.
            if (string.IsNullOrWhiteSpace(title)) title = uri.Host;
            BookmarkLink = new BookmarkLink(uri, title);
            DialogResult = true;
            Close();
        }
    }
}
