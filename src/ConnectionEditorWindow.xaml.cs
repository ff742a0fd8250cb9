/*
 * Collects one network drive connection, either new or an edit of an existing profile, and closes
 * with a true dialog result only after validation passes. When editing, the constructor copies the
 * profile into the controls. Save_Click then builds a fresh Profile, carrying over the Id,
 * encrypted password and last connection time. The typed password never enters Profile; callers
 * take it through TakePassword.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviTia.Models;

namespace DorviTia
{
    public partial class ConnectionEditorWindow : Window
    {
        /// <summary>
        /// Null when adding. When set, it switches the window to edit mode and supplies the values
        /// kept across the save.
        /// </summary>
        private readonly ConnectionProfile? _existing;

        public bool OpenAfterConnecting => OpenCheck.IsChecked == true;

        public bool ReplaceExisting => _existing != null;

        public bool SaveCredential => SaveCredentialCheck.IsChecked == true;

        /// <summary>
        /// Replaced only in Save_Click after validation, so it holds real data only after a true
        /// dialog result.
        /// </summary>
        public ConnectionProfile Profile { get; private set; } = new ConnectionProfile();

        public ConnectionEditorWindow(IEnumerable<string> availableLetters, ConnectionProfile? existing = null)
        {
            InitializeComponent();
            _existing = existing;

            var letters = availableLetters.ToList();
            // The profile's own letter is usually in use and so absent from the free list. It is
            // inserted first so the edit can keep it, matching without regard to case.
            if (existing != null && !letters.Contains(existing.DriveLetter, StringComparer.OrdinalIgnoreCase))
            {
                letters.Insert(0, existing.DriveLetter);
            }

            LetterBox.ItemsSource = letters;
            // Edit mode selects the profile's letter. Otherwise S: is preferred when free: with
            // ["T:", "S:"] it picks S:, with ["T:", "U:"] it picks T:, and an empty list selects
            // nothing, which Save_Click rejects.
            LetterBox.SelectedItem = existing?.DriveLetter ?? (letters.Contains("S:") ? "S:" : letters.FirstOrDefault());

            if (existing == null)
            {
                return;
            }

            HeadingText.Text = "Edit connection";
            SaveButton.Content = "Save & connect";
            PathBox.Text = existing.RemotePath;
            PersistentCheck.IsChecked = existing.ReconnectAtSignIn;
            AutomationCheck.IsChecked = existing.AutoReconnect;

            // The stored password is never shown back, so the password box stays empty here.
            if (!existing.UseCurrentWindowsCredentials)
            {
                AlternateRadio.IsChecked = true;
                UsernameBox.Text = existing.Username;
                SaveCredentialCheck.IsChecked = existing.HasSavedCredential;
            }
        }

        /// <summary>
        /// Empties the box after reading, so a second call returns an empty string.
        /// </summary>
        public string TakePassword()
        {
            var password = PasswordBox.Password;
            PasswordBox.Clear();
            return password;
        }

        public void SetPaidFeaturesEnabled(bool enabled)
        {
            SaveCredentialCheck.IsEnabled = enabled;
            AutomationCheck.IsEnabled = enabled;
            PersistentCheck.IsEnabled = enabled;

            // When editing, disabled boxes keep the profile's values, so a missing licence does
            // not switch off existing settings.
            if (!enabled && _existing == null)
            {
                SaveCredentialCheck.IsChecked = false;
                AutomationCheck.IsChecked = false;
                PersistentCheck.IsChecked = false;
            }

            SaveCredentialCheck.ToolTip = enabled ? null : "Encrypted password saving requires a verified Paid license.";
            AutomationCheck.ToolTip = enabled ? null : "Reconnect automation requires a verified Paid license.";
            PersistentCheck.ToolTip = enabled ? null : "Reconnect at Windows sign-in requires a verified Paid license.";
            ToolTipService.SetShowOnDisabled(SaveCredentialCheck, true);
            ToolTipService.SetShowOnDisabled(AutomationCheck, true);
            ToolTipService.SetShowOnDisabled(PersistentCheck, true);

            if (!enabled
                && SaveCredentialCheck.Parent is StackPanel panel
                && !panel.Children.OfType<TextBlock>().Any(x => Equals(x.Tag, "PaidNotice")))
            {
                panel.Children.Add(new TextBlock
                {
                    Tag = "PaidNotice",
                    Text = "Paid license required: password saving and automatic reconnect are unavailable. Close this window and open Settings → Licensing to activate them.",
                    Foreground = Brushes.DarkOrange,
                    FontSize = 10.5,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(22, 7, 0, 0)
                });
            }
        }

        private void AuthChanged(object sender, RoutedEventArgs e)
        {
            // Checked fires inside InitializeComponent for the radio checked in XAML, before this
            // field is assigned, so that call is skipped.
            if (CredentialPanel == null)
            {
                return;
            }

            CredentialPanel.Visibility = AlternateRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            if (AlternateRadio.IsChecked != true)
            {
                PasswordBox?.Clear();
                SaveCredentialCheck.IsChecked = false;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var path = PathBox.Text.Trim().TrimEnd('\\');
            var letter = LetterBox.SelectedItem?.ToString();

            // Needs a leading double backslash and at least two segments: \\server\share splits to
            // [server, share] and passes, while \\server gives one and fails.
            if (!path.StartsWith("\\\\") || path.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries).Length < 2)
            {
                ValidationText.Text = "Enter a UNC path such as \\\\server\\share.";
                return;
            }

            if (string.IsNullOrWhiteSpace(letter))
            {
                ValidationText.Text = "Select a drive letter.";
                return;
            }

            var alternate = AlternateRadio.IsChecked == true;
            if (alternate && string.IsNullOrWhiteSpace(UsernameBox.Text))
            {
                ValidationText.Text = "Enter the alternate username.";
                return;
            }

            // An empty password is allowed only when the edited profile already has a saved
            // credential and saving stays checked, since the stored encrypted password is reused.
            if (alternate
                && string.IsNullOrEmpty(PasswordBox.Password)
                && (!(_existing?.HasSavedCredential ?? false) || SaveCredentialCheck.IsChecked != true))
            {
                ValidationText.Text = "Enter the password or retain the existing saved credential.";
                return;
            }

            Profile = new ConnectionProfile
            {
                Id = _existing?.Id ?? Guid.NewGuid().ToString("N"),
                DriveLetter = letter,
                RemotePath = path,
                Username = alternate ? UsernameBox.Text.Trim() : null,
                UseCurrentWindowsCredentials = !alternate,
                ReconnectAtSignIn = PersistentCheck.IsChecked == true,
                AutoReconnect = AutomationCheck.IsChecked == true,
                EncryptedPassword = _existing?.EncryptedPassword,
                LastConnectedAt = _existing?.LastConnectedAt
            };

            // When editing with the box disabled, the old encrypted password is kept whatever the
            // box shows; otherwise an unchecked box clears it.
            if (SaveCredentialCheck.IsChecked != true && (_existing == null || SaveCredentialCheck.IsEnabled))
            {
                Profile.EncryptedPassword = null;
            }

            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
