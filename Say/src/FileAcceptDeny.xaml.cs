/*
 * Overlay that either moves a temporary recording into App.SAVEDIR under a typed name or deletes
 * it. Activate must come first: it sets the temporary path and shows the overlay. Accepting
 * reports the new path through FileAccepted, and both buttons hide the overlay once they are done.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Say
{
    /// <summary>
    /// Covers the tabs after a take until it is named and kept, or thrown away.
    /// </summary>
    public partial class FileAcceptDeny : UserControl
    {
        private string tempPath;

        public event Action<string> FileAccepted;

        public FileAcceptDeny()
        {
            InitializeComponent();
        }

        public void Activate(string tempPath)
        {
            this.tempPath = tempPath;
            nameTextBox.Text = "";
            Visibility = Visibility.Visible;
            nameTextBox.Focus();
        }

        private void acceptButton_Click(object sender, RoutedEventArgs e)
        {
            var name = nameTextBox.Text.Trim();
            if (name.Length == 0 || !name.IsProperFileName())
            {
                MessageBox.Show("사용할 수 없는 파일 이름입니다.");
                return;
            }

            // The saved file keeps the temporary file's extension, so the name "lesson" for
            // "x.wav" gives "lesson.wav".
            var newPath = Path.Combine(App.SAVEDIR, name + Path.GetExtension(tempPath));
            try
            {
                File.Move(tempPath, newPath);
            }
            catch (Exception ex)
            {
                // After a failed move, such as one onto an existing file, the overlay stays up so
                // another name can be tried.
                MessageBox.Show(ex.Message);
                return;
            }
            Visibility = Visibility.Collapsed;
            FileAccepted?.Invoke(newPath);
        }

        private void denyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failed delete is ignored and the overlay still closes, so the temporary file
                // can stay behind.
                File.Delete(tempPath);
            }
            catch { }
            Visibility = Visibility.Collapsed;
        }
    }
}
