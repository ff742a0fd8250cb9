using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DorviTia.Models;

namespace DorviTia;

public partial class ImportOptionsWindow : Window
{
    private bool _paidFeaturesEnabled = true;

    /// <summary>
    /// Any state other than current-account or per-drive counts as one account for all, including
    /// no radio checked.
    /// </summary>
    public ImportCredentialMode CredentialMode =>
        CurrentAccountRadio.IsChecked == true ? ImportCredentialMode.CurrentWindowsAccount :
        PerDriveRadio.IsChecked == true ? ImportCredentialMode.PerDrive : ImportCredentialMode.OneAccountForAll;

    public string Username => UsernameBox.Text.Trim();
    public bool ReplaceExisting => ReplaceExistingCheck.IsChecked == true;
    public bool SaveImportedCredentials => SaveImportedCredentialsCheck.IsChecked == true;

    public ImportOptionsWindow(IReadOnlyList<DriveImportEntry> entries)
    {
        InitializeComponent();
        EntriesList.ItemsSource = entries;
    }

    public string? TakePassword()
    {
        var value = PasswordBox.Password;
        PasswordBox.Clear();
        return value;
    }

    public void SetPaidFeaturesEnabled(bool enabled)
    {
        // Kept so the mode handler can respect the licence when it re-enables the save box.
        _paidFeaturesEnabled = enabled;
        SaveImportedCredentialsCheck.IsEnabled = enabled;
        if (!enabled) SaveImportedCredentialsCheck.IsChecked = false;
        SaveImportedCredentialsCheck.ToolTip = enabled ? null : "Encrypted password saving requires a verified Paid license.";
        ToolTipService.SetShowOnDisabled(SaveImportedCredentialsCheck, true);
        // The notice is added once, and only when the checkbox is held directly by a StackPanel.
        if (enabled || SaveImportedCredentialsCheck.Parent is not StackPanel parent ||
            parent.Children.OfType<TextBlock>().Any(item => Equals(item.Tag, "PaidNotice"))) return;
        parent.Children.Add(new TextBlock
        {
            Tag = "PaidNotice",
            Text = "Paid license required: imported credentials cannot be saved on the Free license. Close this window and open Settings → Licensing to activate Paid.",
            Foreground = System.Windows.Media.Brushes.DarkOrange, FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(22,7,0,0)
        });
    }

    private void CredentialModeChanged(object sender, RoutedEventArgs e)
    {
        // Checked fires while XAML is still loading, before these named elements exist.
        if (SharedCredentialsPanel is null || OneAccountRadio is null) return;
        SharedCredentialsPanel.Visibility = OneAccountRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (SaveImportedCredentialsCheck is not null)
        {
            // Saving needs both a licence and a non-current-account mode, since the current
            // account gives no password to store.
            SaveImportedCredentialsCheck.IsEnabled = _paidFeaturesEnabled && CurrentAccountRadio.IsChecked != true;
            if (CurrentAccountRadio.IsChecked == true) SaveImportedCredentialsCheck.IsChecked = false;
        }
        // Leaving the shared-account mode drops the typed password so it is not returned later.
        if (OneAccountRadio.IsChecked != true) PasswordBox?.Clear();
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        // Only the shared-account mode is checked here; per-drive credentials are requested later
        // for each drive.
        if (CredentialMode == ImportCredentialMode.OneAccountForAll &&
            (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(PasswordBox.Password)))
        {
            MessageBox.Show(this, "Enter the username and password to use for all imported drives.", "Credentials required",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
