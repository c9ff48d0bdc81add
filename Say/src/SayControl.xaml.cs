/*
 * Hosts the recorder, the player and the saved-file list, and keeps them in step. A
 * FileSystemWatcher mirrors App.SAVEDIR into fileListView, with each change applied on the UI
 * thread and existing files added once at startup. Starting a recording pauses playback and locks
 * the other tabs. Stopping offers the new file through fileAcceptDeny, and an accepted file is
 * loaded into the player. Dispose stops any recording first, and a recording that ends after
 * disposal is deleted instead of being offered.
 */
using Microsoft.Win32;
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Diagnostics;

namespace Say {
    public partial class SayControl : System.Windows.Controls.UserControl, IDisposable {
        bool isDisposed;

        FileSystemWatcher fsw;

        public SayControl() {
            InitializeComponent();
            // Creates the save folder if needed, then starts watching it; existing files are fed
            // through Fsw_Created so they appear in the same list as new ones.
            InitFileSystemWatcher();

            record.RecordStarted += Record_RecordStarted;
            record.RecordStopped += Record_RecordStopped;
        }

        void InitFileSystemWatcher() {
            Directory.CreateDirectory(App.SAVEDIR);
            fsw = new FileSystemWatcher(App.SAVEDIR);
            fsw.Created += Fsw_Created;
            fsw.Deleted += Fsw_Deleted;
            fsw.Renamed += Fsw_Renamed;
            fsw.IncludeSubdirectories = false;
            fsw.EnableRaisingEvents = true;
            foreach (var file in Directory.GetFiles(App.SAVEDIR)) {
                Fsw_Created(this, new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetDirectoryName(file), Path.GetFileName(file)));
            }
        }

        private void Fsw_Renamed(object sender, RenamedEventArgs e) {
            // Updates the entry that has the old path in place, and keeps the player pointing at
            // the file if it was the one renamed.
            this.Dispatcher.Invoke(() => {
                var view = fileListView.GetFileByPath(e.OldFullPath);
                view.FullPath = e.FullPath;
                view.DisplayName = Path.GetFileNameWithoutExtension(e.FullPath);

                if (e.OldFullPath == listen.CurrentPath) {
                    listen.CurrentPath = e.FullPath;
                }
            });
        }

        private void Fsw_Deleted(object sender, FileSystemEventArgs e) {
            this.Dispatcher.Invoke(() => {
                fileListView.Remove(e.FullPath);
            });
        }

        private void Fsw_Created(object sender, FileSystemEventArgs e) {
            this.Dispatcher.Invoke(() => {
                fileListView.Add(e.FullPath);
            });
        }

        private void Record_RecordStopped(string path) {
            // Set by Dispose before it calls record.Stop, so a take ended by shutdown is thrown
            // away instead of shown to a closed UI; delete errors are ignored.
            if (isDisposed) {
                try {
                    File.Delete(path);
                }
                catch { }
            }
            else {
                fileAcceptDeny.Activate(path);

                listenTabItem.IsEnabled = true;
                listTabItem.IsEnabled = true;
            }

        }

        private void Record_RecordStarted() {
            // The listen and list tabs are locked while recording, so playback and file actions
            // cannot overlap a take.
            listenTabItem.IsEnabled = false;
            listTabItem.IsEnabled = false;

            listen.Pause();
        }

        private void fileAcceptDeny_FileAccepted(string path) {
            listen.Load(path);
        }

        private void open(object sender, ExecutedRoutedEventArgs e) {
            OpenFileDialog fileDialog = new OpenFileDialog {
                Filter = "Audio Files|*.wav;*.mp3",
            };
            var result = fileDialog.ShowDialog();

            if (result == true) {
                gotoListenTab();
                listen.Load(fileDialog.FileName);
            }
        }

        void gotoListenTab() {
            // The tab switch is queued through BeginInvoke rather than run at once; index 1 is the
            // tab on which tabControl_SelectionChanged shows the WPM menu item.
            Dispatcher.BeginInvoke(new Action(() => {
                tabControl.SelectedIndex = 1;
            }));
        }

        private void OpenFolderLocationMenuItemClick(object sender, RoutedEventArgs e) {
            Process.Start("explorer", App.SAVEDIR);
        }

        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (tabControl.SelectedIndex == 1) {
                editWpmMenuItem.Visibility = Visibility.Visible;
            }
            else {
                editWpmMenuItem.Visibility = Visibility.Collapsed;
            }
        }

        private void editWpmMenuItem_Click(object sender, RoutedEventArgs e) {
            EditWpmDialog dialog = new EditWpmDialog();

            var path = listen.CurrentPath;
            dialog.SetPath(path);

            var wpm = listen.GetWpm();
            dialog.SetExistingWpm(wpm);

            if (dialog.ShowDialog() == true) {
                listen.SetWpm(dialog.Result);
            }
        }

        private void listen_FileOpened() {
            // The WPM menu item is enabled only while the player has a file open, so
            // editWpmMenuItem_Click always has a current path.
            editWpmMenuItem.IsEnabled = true;
        }

        private void listen_FileClosed() {
            editWpmMenuItem.IsEnabled = false;
        }

        public void Dispose() {
            // Set first so that Record_RecordStopped sees it when record.Stop ends a running take.
            isDisposed = true;

            record.Stop();
            favoriteBar.Write();
            listen.Dispose();
            fsw.Dispose();
        }

        private void OnFileMouseDoubleClick(string filename) {
            gotoListenTab();
            listen.Load(filename);
        }

        private void OnFileDeleteRequested(string filename) {
            // Deleting the file that is playing needs confirmation, and the player is closed first
            // to release the file.
            if (filename == listen.CurrentPath) {
                MessageBoxResult result = MessageBox.Show("현재 듣고 있는 파일입니다. 정말 삭제하시겠습니까?", "삭제 확인", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes) {
                    listen.Close();
                    TryDeleteFile(filename);
                }
            }
            else {
                TryDeleteFile(filename);
            }
        }

        private void TryDeleteFile(string path) {
            try {
                // Sends the file to the Recycle Bin and shows only error dialogs; the watcher's
                // Deleted event then removes the list entry.
                FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
