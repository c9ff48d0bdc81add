/*
 * Loads a recording into the player, the notepad and the marker selector, and keeps the file's
 * tags in step with edits. Load opens a temporary copy in App.TMP but reads the text and markers
 * from the real file. Close and Dispose release the player and delete that copy. Marker and WPM
 * edits are written to CurrentPath, and the selector's selection sets the player's repeat range.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Say
{
    /// <summary>
    /// The listening tab: a recording in the player, its text and its markers.
    /// </summary>
    public partial class Listen : UserControl, IDisposable
    {
        /// <summary>
        /// The player plays a copy, so that tags can be written to CurrentPath while it is open.
        /// </summary>
        private string playingCopy;

        public string CurrentPath { get; set; }

        public event Action FileOpened;
        public event Action FileClosed;

        public Listen()
        {
            InitializeComponent();
            notepad.IsFileIOEnabled = false;
        }

        public void Load(string path)
        {
            // The previous copy is closed and deleted first, so at most one copy is on disk at a
            // time.
            CloseCopy();
            playingCopy = Path.Combine(App.TMP, Guid.NewGuid() + Path.GetExtension(path));
            // If the copy fails, this throws with the old file already closed while CurrentPath
            // still names it.
            File.Copy(path, playingCopy);
            CurrentPath = path;
            player.Open(playingCopy);

            notepad.Text = TagLibHelper.ReadText(path);
            // Cleared before the new file's markers are added, so none carry over from the last
            // file.
            timeRangeSelector.Clear();
            foreach (var second in TagLibHelper.ReadMarkers(path))
            {
                timeRangeSelector.Add(second);
            }
            FileOpened?.Invoke();
        }

        public void Pause()
        {
            player.Pause();
        }

        public void Close()
        {
            CloseCopy();
            CurrentPath = null;
            notepad.Text = "";
            timeRangeSelector.Clear();
            FileClosed?.Invoke();
        }

        private void CloseCopy()
        {
            player.Close();
            try
            {
                // A failed delete is ignored, and the field is cleared either way.
                if (playingCopy != null) File.Delete(playingCopy);
            }
            catch { }
            playingCopy = null;
        }

        public int GetWpm()
        {
            return TagLibHelper.ReadWpm(CurrentPath);
        }

        public void SetWpm(int wpm)
        {
            TagLibHelper.WriteWpm(CurrentPath, wpm);
        }

        private void addMarkerButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPath == null) return;

            // The position is cut to whole seconds, so 83.9 s becomes 83, and the whole marker set
            // is written back to the tags after each add.
            timeRangeSelector.Add((int)player.Position.TotalSeconds);
            TagLibHelper.WriteMarkers(CurrentPath, timeRangeSelector.MakeHashSet());
        }

        private void timeRangeSelector_SelectionChanged(TimeRange range)
        {
            // No range turns repeating off; a range repeats around its marker.
            player.IsRepeating = range != null;
            if (range != null)
            {
                player.StartPos = range.Start;
                player.EndPos = range.End;
            }
        }

        private void player_EndlessChanging(bool endless)
        {
            // Repeating the whole file replaces a marker's range.
            if (endless)
            {
                timeRangeSelector.DeselectAll();
            }
        }

        public void Dispose()
        {
            // The copy is released before the player itself is disposed.
            CloseCopy();
            player.Dispose();
            timeRangeSelector.Dispose();
        }
    }
}
