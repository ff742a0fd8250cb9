/*
 * Lists the drives to import and collects how they sign in, whether to save passwords, and whether
 * to replace existing mappings. The three radios map to a credential mode. Only one-account mode
 * shows and requires the shared username and password, which callers take with TakePassword.
 * Choosing the current Windows account disables and clears password saving.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviTia.Models;

namespace DorviTia
{
    public partial class ImportOptionsWindow : Window
    {
        /// <summary>
        /// Kept so the mode handler can respect the licence when it re-enables the save box.
        /// </summary>
        private bool _paidFeaturesEnabled = true;

        public ImportCredentialMode CredentialMode
        {
            get
            {
                if (CurrentAccountRadio.IsChecked == true)
                {
                    return ImportCredentialMode.CurrentWindowsAccount;
                }

                // Anything not the current account or per-drive counts as one account for all.
                return PerDriveRadio.IsChecked == true ? ImportCredentialMode.PerDrive : ImportCredentialMode.OneAccountForAll;
            }
        }

        public string Username => UsernameBox.Text.Trim();

        public bool ReplaceExisting => ReplaceExistingCheck.IsChecked == true;

        public bool SaveImportedCredentials => SaveImportedCredentialsCheck.IsChecked == true;

        public ImportOptionsWindow(IReadOnlyList<DriveImportEntry> entries)
        {
            InitializeComponent();
            EntriesList.ItemsSource = entries;
            EntriesList.SelectAll();
        }

        public string TakePassword()
        {
            var password = PasswordBox.Password;
            PasswordBox.Clear();
            return password;
        }

        public void SetPaidFeaturesEnabled(bool enabled)
        {
            _paidFeaturesEnabled = enabled;
            SaveImportedCredentialsCheck.IsEnabled = enabled;
            // When unlicensed the box is always cleared here, whereas the connection editor keeps
            // an edited profile's values.
            if (!enabled)
            {
                SaveImportedCredentialsCheck.IsChecked = false;
            }

            SaveImportedCredentialsCheck.ToolTip = enabled ? null : "Encrypted password saving requires a verified Paid license.";
            ToolTipService.SetShowOnDisabled(SaveImportedCredentialsCheck, true);

            if (!enabled
                && SaveImportedCredentialsCheck.Parent is StackPanel panel
                && !panel.Children.OfType<TextBlock>().Any(x => Equals(x.Tag, "PaidNotice")))
            {
                panel.Children.Add(new TextBlock
                {
                    Tag = "PaidNotice",
                    Text = "Paid license required: imported credentials cannot be saved on the Free license. Close this window and open Settings → Licensing to activate Paid.",
                    Foreground = Brushes.DarkOrange,
                    FontSize = 10.5,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(22, 7, 0, 0)
                });
            }
        }

        private void CredentialModeChanged(object sender, RoutedEventArgs e)
        {
            // Checked fires while InitializeComponent is still building the window, before these
            // fields exist, so early calls are skipped.
            if (SharedCredentialsPanel == null || OneAccountRadio == null)
            {
                return;
            }

            SharedCredentialsPanel.Visibility = OneAccountRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

            if (SaveImportedCredentialsCheck != null)
            {
                // Saving needs both a licence and a non-current-account mode, since the current
                // account gives no password to store.
                SaveImportedCredentialsCheck.IsEnabled = _paidFeaturesEnabled && CurrentAccountRadio.IsChecked != true;
                if (CurrentAccountRadio.IsChecked == true)
                {
                    SaveImportedCredentialsCheck.IsChecked = false;
                }
            }

            // Leaving one-account mode drops the shared password, so TakePassword then returns an
            // empty string.
            if (OneAccountRadio.IsChecked != true)
            {
                PasswordBox?.Clear();
            }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // Only one-account mode needs credentials in this window; the other modes pass
            // straight through.
            if (CredentialMode == ImportCredentialMode.OneAccountForAll
                && (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(PasswordBox.Password)))
            {
                MessageBox.Show(this, "Enter the username and password to use for all imported drives.", "Credentials required", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only the rows left selected in the grid are imported.
            foreach (DriveImportEntry entry in EntriesList.Items)
            {
                entry.IsSelected = EntriesList.SelectedItems.Contains(entry);
            }

            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
