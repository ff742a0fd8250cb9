using System.Windows;
using DorviTia.Models;

namespace DorviTia;

public partial class CredentialPromptWindow : Window
{
    public string Username => UsernameBox.Text.Trim();

    public CredentialPromptWindow(DriveImportEntry entry)
    {
        InitializeComponent();
        DriveDescription.Text = entry.DriveLetter + "  →  " + entry.RemotePath;
    }

    /// <summary>
    /// Reading clears the box, so callers must keep the returned value; a second call gives an
    /// empty string.
    /// </summary>
    public string? TakePassword()
    {
        var value = PasswordBox.Password;
        PasswordBox.Clear();
        return value;
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // Both fields are required here, since this prompt has no current-account fallback.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(PasswordBox.Password))
        {
            MessageBox.Show(this, "Enter a username and password for this drive.", "Credentials required", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
