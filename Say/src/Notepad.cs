/*
 * Wraps a WPF rich text box in a text pad with new, open, save and zoom buttons, plus a context
 * menu that sends the selected text to two web search pages. Open stores the loaded path in
 * currentFile, and Save uses it to prefill its dialog. When the context menu opens, the cleaned
 * selection is kept in selectedText, which the search click handlers read later. MarkerItem is a
 * separate bindable pair of a second value and a checked flag.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MenuItem = System.Windows.Controls.MenuItem;

namespace Say;

/// <summary>
/// Only IsChecked raises PropertyChanged, and only when its value actually changes; changes to
/// Second are not reported to bindings.
/// </summary>
public class MarkerItem: INotifyPropertyChanged
{
    private bool isChecked;
    public MarkerItem(int second)
    {
        Second = second;
    }
    public int Second { get; set; }
    public bool IsChecked
    {
        get { return isChecked; }
        set
        {
            if (isChecked == value) { return; }
            isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }
    public event PropertyChangedEventHandler PropertyChanged;
}

public partial class Notepad : UserControl
{
    private const string FILTER = "Text Documents|*.txt|All files|*.*";
    private string currentFile;


    public Notepad()
    {
        InitializeComponent();
    }

    /// <summary>
    /// False collapses the new, save and open buttons, but true does nothing, so hidden buttons are
    /// never shown again.
    /// </summary>
    public bool IsFileIOEnabled
    {
        set
        {
            if (!value)
            {
                newButton.Visibility = saveButton.Visibility = openButton.Visibility = Visibility.Collapsed;
            }
        }
    }

    public string Text
    {
        get { return richTextBox.GetText(); }
        set { richTextBox.SetText(value); }
    }

    public bool FontChanging
    {
        get { return richTextBox.FontChanging; } //  Эта переменная необходима из-за того, что при выделении текста шрифт меняется
                                                 //  из-за этого возникают события TextChanging
                                                 //  Это не нужно, так как выделение текста не меняет содержимое файла
    }

    public bool IsReadOnly
    {
        set { richTextBox.IsReadOnly = value; }
    }

    private void NewButtonClick(object sender, RoutedEventArgs e)
    {
        // Only the content is cleared and currentFile is kept, so the next save still proposes the
        // last opened file.
        richTextBox.Document.Blocks.Clear();
    }

    private void OpenButtonClick(object sender, RoutedEventArgs e)
    {
        var ofd = new OpenFileDialog { Filter = FILTER };
        if (ofd.ShowDialog() == true)
        {
            try
            {
                var allText = File.ReadAllText(ofd.FileName);
                richTextBox.SetText(allText);
                // This runs only after a successful read, so on an I/O or access error the message
                // is shown and the previous path stays. Other exception types are not caught here.
                currentFile = ofd.FileName;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }

    private void SaveButtonClick(object sender, RoutedEventArgs e)
    {
        var sfd = new SaveFileDialog { Filter = FILTER };
        if (!String.IsNullOrEmpty(currentFile))
        {
            sfd.FileName = Path.GetFileName(currentFile);
            sfd.InitialDirectory = Path.GetDirectoryName(currentFile);
        }
        if (sfd.ShowDialog() == true)
        {
            try
            {
                File.WriteAllText(sfd.FileName, richTextBox.GetText());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }

    private void ZoomInButtonClick(object sender, RoutedEventArgs e)
    {
        richTextBox.ZoomIn();
    }

    private void ZoomOutButtonClick(object sender, RoutedEventArgs e)
    {
        richTextBox.ZoomOut();
    }

    private Visibility searchMenuItemVisibility
    {
        set
        {
            yarncoMenuItem.Visibility = youglishMenuItem.Visibility = value;
        }
    }
    private string searchMenuItemHeader
    {
        set
        {
            yarncoMenuItem.Header = youglishMenuItem.Header = value;
        }
    }
    private string selectedText;
    
    private void richTextBox_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Hide first so that stale items never show when the selection is empty, 256 characters or
        // longer, or trims to nothing.
        searchMenuItemVisibility = Visibility.Collapsed;
        var textSelection = (sender as RichTextBox).Selection;
        if (!textSelection.IsEmpty && textSelection.Text.Length < 256)
        {
            selectedText = Trim(textSelection.Text);
            if (selectedText.Length > 0)
            {
                searchMenuItemVisibility = Visibility.Visible;
                // A 25-character selection shows its first 19 characters plus "...", 22 in all,
                // while 19 or fewer are shown whole.
                if (selectedText.Length < 20) { searchMenuItemHeader = selectedText; }
                else { searchMenuItemHeader = selectedText.Substring(0, 19) + "..."; }
            }
        }
    }

    private void youglishMenuItem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // selectedText stays null until a qualifying selection has been made, hence the
            // fallback, and EscapeDataString percent-encodes it for the query. Any exception is
            // caught and shown.
            Process.Start("https://youglish.com/pronounce/" + Uri.EscapeDataString(selectedText ?? string.Empty) + "/english?");
        }
        catch (Exception ex) { MessageBox.Show("150:" + ex.ToString()); }
    }
    private void yarncoMenuItem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start("https://yarn.co/yarn-find?text=" + Uri.EscapeDataString(selectedText ?? string.Empty));
        }
        catch (Exception ex) { MessageBox.Show("162:" + ex.ToString()); }
    }
    private string Trim(string text)
    {
        
        // Trimming runs before the replacements, so a trailing '?' or '/' becomes a trailing
        // space: "a/b?" gives "a b ". Only '\n' is replaced, so an inner '\r' remains.
        return text.Trim().Replace('\n', ' ').Replace('?', ' ').Replace('/', ' ');
    }
}
