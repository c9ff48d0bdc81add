/*
 * Bar of bookmark buttons stored as a Netscape bookmarks HTML file in a Say folder under local app
 * data. The constructor loads that file into Favorite items on the toolbar and ignores any
 * failure, so a missing or unreadable file leaves the bar empty. The add button collects a new
 * link through FavoriteDialog. Write rebuilds the file from the current toolbar items; nothing
 * here calls it, so added or deleted items are saved only when Write is called.
 */
using BookmarksManager;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Say
{
    public partial class FavoriteBar : UserControl
    {
        private string savePath;

        public FavoriteBar()
        {
            InitializeComponent();
            string appPath = Path.Combine(Environment.GetEnvironmentVariable("localappdata"), "Say");
            savePath = Path.Combine(appPath, "bookmarks.html");
            try
            {
                Read();
            }
            catch { }
        }
        private void OnAddButtonClick(object sender, RoutedEventArgs e)
        {
            var dialog = new FavoriteDialog();
            if (dialog.ShowDialog() == true)
            {
                AddFavorite(dialog.BookmarkLink);
            }
        }
        private void AddFavorite(BookmarkLink bl)
        {
            var fav = new Favorite(bl);
            tbrFavorite.Items.Add(fav);
        }
        public void Write()
        {
            var bf = new BookmarkFolder();
            // Every toolbar item is cast to Favorite, so the toolbar must hold only Favorite
            // items.
            foreach (Favorite item in tbrFavorite.Items)
            {
                bf.Add(item.BookmarkLink);
            }
            var w = new NetscapeBookmarksWriter(bf);
            var f = new FileInfo(savePath);
            // Creates the Say folder on the first save.
            f.Directory.Create();
            // OpenWrite does not truncate, so the old file is deleted first; otherwise a shorter
            // new file would keep the trailing bytes of the old one.
            if (f.Exists) f.Delete();

            using (var outputStream = System.IO.File.OpenWrite(savePath))
            {
                w.Write(outputStream);
            }
        }
        public void Read()
        {
            BookmarkFolder bf;
            using (var inputStream = File.OpenRead(savePath))
            {
                bf = new NetscapeBookmarksReader().Read(inputStream);
            }
            // Only links are shown; other items, such as folders, are skipped.
            foreach (var item in bf.AllItems.OfType<BookmarkLink>())
                AddFavorite(item);
        }


        /// <summary>
        /// Hides the toolbar's overflow button and clears the main panel's margin by looking up
        /// named template parts; a template without those parts is left unchanged.
        /// </summary>
        private void tbrFavorite_Loaded(object sender, RoutedEventArgs e)
        {
            ToolBar toolBar = sender as ToolBar;
            var overflowGrid = toolBar.Template.FindName("OverflowGrid", toolBar) as FrameworkElement;
            if (overflowGrid != null)
            {
                overflowGrid.Visibility = Visibility.Collapsed;
            }

            var mainPanelBorder = toolBar.Template.FindName("MainPanelBorder", toolBar) as FrameworkElement;
            if (mainPanelBorder != null)
            {
                mainPanelBorder.Margin = new Thickness();
            }
        }
    }
}
