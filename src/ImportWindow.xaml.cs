/*
 * Modal dialog that gathers text, typed or pasted, which callers read through InputText once
 * DialogResult is true; the header also acts as a drag handle.
 */
using System.Windows;
using System.Windows.Input;

namespace QuietTunnel;

public partial class ImportWindow : Window
{
    public ImportWindow()
    {
        InitializeComponent();
        // Focus is set after loading because the text box cannot take focus earlier.
        Loaded += (_, _) => TxtInput.Focus();
    }

    public string InputText => TxtInput.Text;

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be down.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void BtnPaste_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard errors are swallowed, so a failed paste changes nothing.
        try
        {
            if (Clipboard.ContainsText())
            {
                var txt = Clipboard.GetText();
                // Pasted text is appended on a new line unless the box is blank.
                TxtInput.Text = string.IsNullOrWhiteSpace(TxtInput.Text) ? txt : TxtInput.Text + "\n" + txt;
            }
        }
        catch { }
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // Blank input leaves the dialog open.
        if (string.IsNullOrWhiteSpace(TxtInput.Text)) return;
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) DialogResult = false;
    }
}
