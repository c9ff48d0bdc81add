/*
 * Dialog that shows a file path, edits a WPM value and keeps it in Result on OK, but only when the
 * entry parses as a positive integer.
 */
using System.Windows;

namespace Say
{
    public partial class EditWpmDialog : Window
    {
        public int Result { get; private set; }

        public EditWpmDialog()
        {
            InitializeComponent();
        }

        public void SetPath(string path)
        {
            pathTextBlock.Text = path;
        }

        public void SetExistingWpm(int wpm)
        {
            wpmTextBox.Text = wpm.ToString();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a positive whole number is taken.
            if (!int.TryParse(wpmTextBox.Text, out var wpm) || wpm <= 0)
            {
                MessageBox.Show("WPM은 양의 정수여야 합니다.");
                return;
            }
            Result = wpm;
            // Setting DialogResult closes a window opened with ShowDialog, and ShowDialog then
            // returns true; an invalid entry leaves the dialog open and Result unchanged.
            DialogResult = true;
        }
    }
}
