using System.Windows;
using System.Windows.Input;

namespace JALLETO.App.Views;

/// <summary>
/// Simple reusable single-value input dialog. Shows one labeled text box with OK/Cancel buttons
/// and sets <see cref="DialogResult"/> when OK is clicked; the chosen value is read from
/// <see cref="ResultText"/> afterwards.
/// </summary>
public partial class TextInputDialog : Window
{
    public string ResultText { get; private set; } = string.Empty;

    public TextInputDialog(string title, string prompt, string initialValue = "")
    {
        InitializeComponent();

        RootWindow.Title = title;
        PromptText.Text = prompt;
        InputBox.Text = initialValue;
        // Pre-selected so typing replaces the initial value outright.
        InputBox.SelectAll();

        // Focus is deferred to Loaded because the window is not yet shown during construction.
        Loaded += (_, _) => InputBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed, so callers may still receive an empty string after OK.
        ResultText = InputBox.Text.Trim();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter and Escape go through the same handlers as the buttons, giving identical results.
        if (e.Key == Key.Enter)
        {
            Ok_Click(sender, e);
        }
        else if (e.Key == Key.Escape)
        {
            Cancel_Click(sender, e);
        }
    }
} // end class TextInputDialog
