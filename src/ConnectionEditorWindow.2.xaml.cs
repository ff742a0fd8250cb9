using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DorviTia.Models;

namespace DorviTia;

public partial class ConnectionEditorWindow : Window
{
    private readonly ConnectionProfile? _existing;
    public ConnectionProfile Profile { get; private set; } = new();

    public bool OpenAfterConnecting => OpenCheck.IsChecked == true;
    public bool ReplaceExisting => _existing is not null;
    public bool SaveCredential => SaveCredentialCheck.IsChecked == true;

    public ConnectionEditorWindow(IEnumerable<string> availableLetters, ConnectionProfile? existing = null)
    {
        InitializeComponent();
        _existing = existing;
        var letters = availableLetters.ToList();
        // When editing, the profile's own letter is in use and so may be missing from the free
        // list; it is put first so the combo can still select it.
        if (existing is not null && !letters.Contains(existing.DriveLetter, StringComparer.OrdinalIgnoreCase))
            letters.Insert(0, existing.DriveLetter);
        LetterBox.ItemsSource = letters;
        // Default choice is the existing letter, else S: if free, else the first free letter; with
        // an empty list nothing is selected and saving is refused.
        LetterBox.SelectedItem = existing?.DriveLetter ?? (letters.Contains("S:") ? "S:" : letters.FirstOrDefault());

        if (existing is null) return;
        HeadingText.Text = "Edit connection";
        SaveButton.Content = "Save & connect";
        PathBox.Text = existing.RemotePath;
        PersistentCheck.IsChecked = existing.ReconnectAtSignIn;
        AutomationCheck.IsChecked = existing.AutoReconnect;
        if (!existing.UseCurrentWindowsCredentials)
        {
            AlternateRadio.IsChecked = true;
            UsernameBox.Text = existing.Username;
            SaveCredentialCheck.IsChecked = existing.HasSavedCredential;
        }
    }

    /// <summary>
    /// Clears the box after reading so the password stays in the control no longer than needed; a
    /// second call returns an empty string.
    /// </summary>
    public string? TakePassword() { var value = PasswordBox.Password; PasswordBox.Clear(); return value; }

    public void SetPaidFeaturesEnabled(bool enabled)
    {
        SaveCredentialCheck.IsEnabled = enabled; AutomationCheck.IsEnabled = enabled; PersistentCheck.IsEnabled = enabled;
        // Disabling also unchecks, so a box ticked earlier cannot reach the saved profile without
        // a licence.
        if (!enabled) { SaveCredentialCheck.IsChecked = false; AutomationCheck.IsChecked = false; PersistentCheck.IsChecked = false; }
        SaveCredentialCheck.ToolTip = enabled ? null : "Encrypted password saving requires a verified Paid license.";
        AutomationCheck.ToolTip = enabled ? null : "Reconnect automation requires a verified Paid license.";
        PersistentCheck.ToolTip = enabled ? null : "Reconnect at Windows sign-in requires a verified Paid license.";
        ToolTipService.SetShowOnDisabled(SaveCredentialCheck, true); ToolTipService.SetShowOnDisabled(AutomationCheck, true); ToolTipService.SetShowOnDisabled(PersistentCheck, true);
        // Adds the notice only once, and only when the checkboxes sit directly in a StackPanel;
        // repeated calls with false find the tagged block and stop.
        if (enabled || SaveCredentialCheck.Parent is not StackPanel panel || panel.Children.OfType<TextBlock>().Any(x => Equals(x.Tag, "PaidNotice"))) return;
        panel.Children.Add(new TextBlock { Tag = "PaidNotice", Text = "Paid license required: password saving and automatic reconnect are unavailable. Close this window and open Settings → Licensing to activate them.", Foreground = System.Windows.Media.Brushes.DarkOrange, FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(22,7,0,0) });
    }

    private void AuthChanged(object sender, RoutedEventArgs e)
    {
        // Checked fires during InitializeComponent for the XAML default before later-named
        // elements exist, so the handler waits until the panel is created.
        if (CredentialPanel is null) return;
        CredentialPanel.Visibility = AlternateRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Going back to current credentials drops the typed password and the save choice, so
        // neither carries over.
        if (AlternateRadio.IsChecked != true) { PasswordBox?.Clear(); SaveCredentialCheck.IsChecked = false; }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var path = PathBox.Text.Trim().TrimEnd('\\');
        var letter = LetterBox.SelectedItem?.ToString();
        // Requires a leading double backslash and at least server and share segments; trailing
        // backslashes were trimmed, so "\\server\share\" passes and "\\server" fails.
        if (!path.StartsWith("\\\\") || path.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries).Length < 2)
        { ValidationText.Text = "Enter a UNC path such as \\\\server\\share."; return; }
        if (string.IsNullOrWhiteSpace(letter)) { ValidationText.Text = "Select a drive letter."; return; }
        var alternate = AlternateRadio.IsChecked == true;
        if (alternate && string.IsNullOrWhiteSpace(UsernameBox.Text)) { ValidationText.Text = "Enter the alternate username."; return; }
        // A blank password is accepted only when editing a profile that already has a saved
        // credential and the user keeps saving it.
        if (alternate && string.IsNullOrEmpty(PasswordBox.Password) && !(_existing?.HasSavedCredential == true && SaveCredentialCheck.IsChecked == true))
        { ValidationText.Text = "Enter the password or retain the existing saved credential."; return; }

        // Id, stored password and last-connected time carry over from the edited profile so an
        // edit replaces it rather than adding a new one.
        Profile = new ConnectionProfile
        {
            Id = _existing?.Id ?? Guid.NewGuid().ToString("N"), DriveLetter = letter!, RemotePath = path,
            Username = alternate ? UsernameBox.Text.Trim() : null, UseCurrentWindowsCredentials = !alternate,
            ReconnectAtSignIn = PersistentCheck.IsChecked == true, AutoReconnect = AutomationCheck.IsChecked == true,
            EncryptedPassword = _existing?.EncryptedPassword, LastConnectedAt = _existing?.LastConnectedAt
        };
        // Unticking save discards the stored encrypted password.
        if (SaveCredentialCheck.IsChecked != true) Profile.EncryptedPassword = null;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
