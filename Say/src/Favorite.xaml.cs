/*
 * A toolbar item that shows one bookmark's title. Left-clicking it opens the URL through explorer,
 * and the delete handler removes the item from the ToolBar that holds it.
 */
using BookmarksManager;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Say
{
    public partial class Favorite : UserControl
    {
        public BookmarkLink BookmarkLink;

        public Favorite(BookmarkLink bl)
        {
            InitializeComponent();
            BookmarkLink = bl;
            lblTitle.Content = bl.Title;
        }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Process.Start("explorer", BookmarkLink.Url);
        }
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
        }
        /// <summary>
        /// The cast assumes the item's direct parent is a ToolBar, which is where FavoriteBar adds
        /// it.
        /// </summary>
        private void Delete(object sender, RoutedEventArgs e)
        {
            ((ToolBar)Parent).Items.Remove(this);
        }
    }
}
