/*
 * Connects the window's controls to the drive, profile, credential, licence, update and
 * diagnostics services, and turns each click into a mapping, reconnect, import, export, licence or
 * update action. Most drive actions follow one path: find the saved ConnectionProfile by drive
 * letter, decrypt its password if one is stored, map through ConnectionEngine or
 * NetworkDriveService, then upsert the profile and refresh the dashboard, saved-profile list and
 * free letters. _settings and _remapDriveLetter are the shared state; the second switches the
 * inline form between adding and remapping. Paid-only automation goes through
 * IsPaidFeatureEnabled, and three DispatcherTimers re-run reconnects, licence check-ins and update
 * checks on the UI thread.
 */
using DorviTia.Models;
using DorviTia.Services;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DorviTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reads, maps and disconnects drives; used both directly and through _connectionEngine.
    /// </summary>
    private readonly NetworkDriveService _driveService = new();
    /// <summary>
    /// Stores connection profiles and AppSettings; its DataFolder also locates the log and licence
    /// files.
    /// </summary>
    private readonly ProfileService _profileService = new();
    /// <summary>
    /// Encrypts and decrypts saved passwords against a profile's CredentialIdentity, so a password
    /// must be decrypted with the same identity it was encrypted with.
    /// </summary>
    private readonly EncryptedCredentialService _credentialService = new();
    /// <summary>
    /// Assigned in the constructor rather than inline because it needs _profileService.DataFolder.
    /// </summary>
    private readonly DiagnosticsService _diagnostics;
    /// <summary>
    /// Built in the constructor from the drive, credential and diagnostics services, so it must be
    /// created after _diagnostics.
    /// </summary>
    private readonly ConnectionEngine _connectionEngine;
    /// <summary>
    /// Its interval is set only in ConfigureReconnectTimer, which also decides whether it runs at
    /// all.
    /// </summary>
    private readonly DispatcherTimer _reconnectTimer = new();
    /// <summary>
    /// Ticks every 10 minutes once Loaded starts it; the tick handler does nothing unless the Paid
    /// tier is chosen and an activation is stored.
    /// </summary>
    private readonly DispatcherTimer _licenseTimer = new() { Interval = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Runs only when AutomaticUpdateChecks is on; ConfigureUpdateTimer restarts it after every
    /// settings change.
    /// </summary>
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromHours(24) };
    private readonly UpdateService _updateService = new();
    private readonly ApplicationLicenseService _licenseService;
    /// <summary>
    /// Created once, on the first Loaded event, and disposed on exit or on a real close.
    /// </summary>
    private TrayService? _tray;
    /// <summary>
    /// Holds defaults until MainWindow_Loaded replaces it from disk, so anything that reads it
    /// during construction sees the defaults; SaveSettingsButton_Click swaps in a new instance.
    /// </summary>
    private AppSettings _settings = new();
    /// <summary>
    /// Set only by ExitFromTray so that the Closing event raised during shutdown is not cancelled
    /// and turned into a hide.
    /// </summary>
    private bool _forceExit;
    /// <summary>
    /// Non-null while a dashboard row is selected: MapButton_Click then uses this letter in place
    /// of DriveLetterBox, and only in that mode offers the credential-conflict retry.
    /// </summary>
    private string? _remapDriveLetter;
    /// <summary>
    /// Built in code and may stay null when the Automation panel's layout is not found;
    /// ApplyLicenseGates checks for null before toggling it.
    /// </summary>
    private Border? _paidAutomationNotice;
    /// <summary>
    /// True only while MainWindow_Loaded sets LicenseTierBox from disk, so the selection handler
    /// does not write the just-loaded settings straight back.
    /// </summary>
    private bool _loadingSettings;
    /// <summary>
    /// The update-tab controls below are created in AddUpdatesTab and stay null until then;
    /// CheckForUpdatesAsync returns early while the title is null.
    /// </summary>
    private CheckBox? _checkUpdatesOnLaunchCheck;
    private CheckBox? _automaticUpdateChecksCheck;
    private TextBlock? _updateStatusTitle;
    private TextBlock? _updateStatusText;
    private TextBlock? _updateDetailsText;
    private Button? _downloadUpdateButton;
    private Button? _releaseNotesButton;
    /// <summary>
    /// Kept so the Download and Release notes buttons can open the links from the most recent
    /// successful check.
    /// </summary>
    private UpdateCheckResult? _lastUpdateResult;

    /// <summary>
    /// Order matters here: InitializeComponent must run first because the Add and Configure helpers
    /// rearrange named XAML elements, and the diagnostics and licence services need the profile
    /// service's data folder before the connection engine can take the diagnostics service.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        ConfigureDashboardFooterLayout();
        AddLicensePurchaseLink();
        AddPaidAutomationNotice();
        AddUpdatesTab();
        _diagnostics = new(_profileService.DataFolder);
        _licenseService = new(_profileService.DataFolder);
        _connectionEngine = new(_driveService, _credentialService, _diagnostics);
        PopulateDriveLetters();
        // Fills the dashboard before settings load; it needs only the profile and drive services,
        // not _settings.
        RefreshMappedDrives();
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        // Periodic ticks reconnect silently; ReconnectSavedProfiles still refuses to act without a
        // verified Paid licence.
        _reconnectTimer.Tick += (_, _) =>
        {
            _diagnostics.Write("automation", "Periodic connection check started.");
            ReconnectSavedProfiles(false);
        };
        _licenseTimer.Tick += async (_, _) =>
        {
            // Both the Paid tier and a stored activation are required; otherwise a tick makes no
            // network call.
            if (!_settings.LicenseTier.Equals("Paid", StringComparison.OrdinalIgnoreCase) ||
                !_licenseService.HasStoredActivation)
            {
                return;
            }

            // After a check-in the licence may have changed state, so the view, the control gates
            // and the reconnect timer are all recomputed; a lapsed licence thereby also stops
            // periodic reconnects.
            await _licenseService.CheckInAsync();
            _diagnostics.Write("license_check", _licenseService.Status);
            RefreshLicenseView();
            ApplyLicenseGates();
            RefreshLogView();
        };
        // Timer-driven checks show the prompt but skip the up-to-date message box.
        _updateTimer.Tick += async (_, _) => await CheckForUpdatesAsync(showUpdatePrompt: true);
    }

    /// <summary>
    /// Builds the Updates settings tab entirely in code: a status card with title, text and
    /// details, two preference checkboxes and three buttons, wrapped in a scrolling bordered
    /// surface.
    /// </summary>
    private void AddUpdatesTab()
    {
        _updateStatusTitle = new TextBlock { Text = "Update status has not been checked", FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("AccentBrush") };
        _updateStatusText = new TextBlock { Text = "Select Check now to contact the update server.", TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new(0, 4, 0, 0) };
        _updateDetailsText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("MutedBrush"), FontSize = 10.5, Margin = new(0, 6, 0, 0) };
        _checkUpdatesOnLaunchCheck = new CheckBox { Content = "Check for updates when the app opens", Margin = new(0, 4, 0, 4) };
        _automaticUpdateChecksCheck = new CheckBox { Content = "While the app is open, check every 24 hours", Margin = new(0, 4, 0, 14) };
        _downloadUpdateButton = MakeUpdateButton("Download update", DownloadUpdateButton_Click, false);
        _releaseNotesButton = MakeUpdateButton("Release notes", ReleaseNotesButton_Click, false);
        var checkButton = MakeUpdateButton("Check now", CheckForUpdatesButton_Click, true);
        checkButton.Margin = new(0, 0, 7, 0);
        _downloadUpdateButton.Margin = new(0, 0, 7, 0);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(checkButton); buttons.Children.Add(_downloadUpdateButton); buttons.Children.Add(_releaseNotesButton);
        var status = new StackPanel();
        status.Children.Add(_updateStatusTitle); status.Children.Add(_updateStatusText); status.Children.Add(_updateDetailsText);
        var statusBorder = new Border { Background = new SolidColorBrush(Color.FromRgb(248, 243, 250)), BorderBrush = new SolidColorBrush(Color.FromRgb(227, 203, 233)), BorderThickness = new(1), CornerRadius = new(7), Padding = new(12), Margin = new(0, 0, 0, 14), Child = status };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = "Application updates", FontSize = 18, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock { Text = "Check Galmenix for new Drive Mapper releases. Checks run without interrupting drive connections.", Foreground = (Brush)FindResource("MutedBrush"), TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 16) });
        stack.Children.Add(statusBorder);
        stack.Children.Add(_checkUpdatesOnLaunchCheck);
        stack.Children.Add(_automaticUpdateChecksCheck);
        stack.Children.Add(buttons);
        stack.Children.Add(new TextBlock { Text = "Downloads open in your default web browser. The app never installs an update silently.", Foreground = (Brush)FindResource("MutedBrush"), FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Margin = new(0, 14, 0, 0) });
        var surface = new Border { Background = Brushes.White, BorderBrush = (Brush)FindResource("LineBrush"), BorderThickness = new(1), CornerRadius = new(8), Padding = new(20), Margin = new(0, 8, 0, 0), Child = stack };
        var item = new TabItem { Header = "Updates", Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = surface } };
        // Inserts before the last tab; with General, Automation, Licensing and Log present, Count
        // - 1 is 3, so Updates lands just before Log. Math.Max keeps the index at 0 if the tab
        // control were empty.
        SettingsTabs.Items.Insert(Math.Max(0, SettingsTabs.Items.Count - 1), item);
    }

    /// <summary>
    /// Creates a button with the shared PrimaryButton or BaseButton style from resources and
    /// attaches the click handler.
    /// </summary>
    private Button MakeUpdateButton(string text, RoutedEventHandler handler, bool primary)
    {
        var button = new Button { Content = text, Style = (Style)FindResource(primary ? "PrimaryButton" : "BaseButton") };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Adds the warning shown when Paid automation is locked; if ReconnectOnLaunchCheck is no
    /// longer directly inside a StackPanel, nothing is added.
    /// </summary>
    private void AddPaidAutomationNotice()
    {
        if (ReconnectOnLaunchCheck.Parent is not StackPanel settingsPanel)
        {
            return;
        }

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock
        {
            Text = "Why are these options unavailable? Password saving and automatic reconnect are Paid features. Activate a valid ADMAP license under Settings → Licensing.",
            Foreground = Brushes.DarkOrange,
            FontSize = 10.5,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(0, 0, 12, 0)
        });
        var upgradeButton = new Button { Content = "Open Licensing", Style = (Style)FindResource("BaseButton"), Padding = new(10, 5, 10, 5) };
        upgradeButton.Click += OpenLicensingButton_Click;
        Grid.SetColumn(upgradeButton, 1);
        grid.Children.Add(upgradeButton);

        _paidAutomationNotice = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(255, 248, 232)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(232, 179, 73)),
            BorderThickness = new(1),
            CornerRadius = new(7),
            Padding = new(12),
            Margin = new(0, 0, 0, 14),
            Child = grid
        };
        // Index 2 follows the Automation heading and its description text, so the notice sits
        // above the first automation checkbox; ApplyLicenseGates later shows or hides it.
        settingsPanel.Children.Insert(2, _paidAutomationNotice);
    }

    /// <summary>
    /// Index 1 of MainTabs is the Settings tab; the Licensing sub-tab is found by header text, so
    /// inserting the Updates tab does not shift it, but renaming the header would leave nothing
    /// selected.
    /// </summary>
    private void OpenLicensingButton_Click(object sender, RoutedEventArgs e)
    {
        MainTabs.SelectedIndex = 1;
        SettingsTabs.SelectedItem = SettingsTabs.Items.Cast<TabItem>()
            .FirstOrDefault(x => string.Equals(x.Header?.ToString(), "Licensing", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Places a purchase link directly above PaidLicensePanel in the Licensing panel, reusing the
    /// window's navigate handler to open it in the browser.
    /// </summary>
    private void AddLicensePurchaseLink()
    {
        if (PaidLicensePanel.Parent is not StackPanel settingsPanel)
        {
            return;
        }

        var link = new TextBlock { FontSize = 11, Margin = new(0, 0, 0, 14), TextWrapping = TextWrapping.Wrap };
        link.Inlines.Add(new Run("Get or manage an DorviTia license at "));
        var hyperlink = new Hyperlink(new Run("https://license.galmenix.example/")) { NavigateUri = new Uri("https://license.galmenix.example/"), Foreground = (Brush)FindResource("AccentBrush") };
        hyperlink.RequestNavigate += WebsiteLink_RequestNavigate;
        link.Inlines.Add(hyperlink);
        settingsPanel.Children.Insert(settingsPanel.Children.IndexOf(PaidLicensePanel), link);
    }

    /// <summary>
    /// Reworks the dashboard footer in which the detail text and the action buttons share one grid
    /// cell, so that wrapped text and buttons do not overlap.
    /// </summary>
    private void ConfigureDashboardFooterLayout()
    {
        if (DashboardDetailText.Parent is not Grid footer)
        {
            return;
        }

        if (footer.Parent is Grid summary && summary.RowDefinitions.Count > 3)
        {
            // Row 3 of the right-hand grid holds the footer; fixing it at 76 pixels leaves room
            // for two lines of text above the buttons.
            summary.RowDefinitions[3].Height = new GridLength(76);
        }

        // The text is pinned to the top with a 36-pixel bottom margin while the buttons sit at the
        // bottom with a 34-pixel top margin, keeping the two apart within the 76-pixel row.
        DashboardDetailText.FontSize = 10.5;
        DashboardDetailText.TextWrapping = TextWrapping.Wrap;
        DashboardDetailText.TextTrimming = TextTrimming.CharacterEllipsis;
        DashboardDetailText.VerticalAlignment = VerticalAlignment.Top;
        DashboardDetailText.Margin = new Thickness(0, 0, 0, 36);

        var actions = footer.Children.OfType<StackPanel>().FirstOrDefault();
        if (actions is not null)
        {
            actions.VerticalAlignment = VerticalAlignment.Bottom;
            actions.Margin = new Thickness(0, 34, 0, 0);
        }
    }

    /// <summary>
    /// Tray callback: Show undoes Hide, and resetting WindowState restores a minimised window
    /// before it is activated.
    /// </summary>
    private void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Tray exit path; _forceExit is set first so the Closing event raised by Shutdown lets the
    /// window close instead of hiding it.
    /// </summary>
    private void ExitFromTray()
    {
        _forceExit = true;
        _licenseTimer.Stop();
        _updateTimer.Stop();
        _licenseService.Dispose();
        _tray?.Dispose();
        Application.Current.Shutdown();
    }

    /// <summary>
    /// A close either ends the app or, when CloseToTray is on, is cancelled and the window hidden
    /// so timers and the tray keep running.
    /// </summary>
    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_forceExit || !_settings.CloseToTray)
        {
            _tray?.Dispose();
            return;
        }

        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Lists free letters from D: to Z: ('Z' - 'D' + 1 = 23 candidates) in "X:" form; include keeps
    /// one letter even when it is in use and must also be in "X:" form. Example: with C, E and F in
    /// use and include "E:", the result is D:, E:, G: through Z:.
    /// </summary>
    private List<string> GetAvailableDriveLetters(string? include = null)
    {
        HashSet<char> used = DriveInfo.GetDrives()
            .Select(d => char.ToUpperInvariant(d.Name[0]))
            .ToHashSet();
        return Enumerable.Range('D', 'Z' - 'D' + 1)
            .Select(i => $"{(char)i}:")
            .Where(x => !used.Contains(x[0]) || x.Equals(include, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Opens the connection editor with only free letters and the current licence gate, then
    /// connects only if the dialog returns true.
    /// </summary>
    private async void AddConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        var editor = new ConnectionEditorWindow(GetAvailableDriveLetters()) { Owner = this };
        editor.SetPaidFeaturesEnabled(IsPaidFeatureEnabled);
        if (editor.ShowDialog() != true) return;
        await ConnectEditedProfileAsync(editor);
    }

    /// <summary>
    /// For a drive mapped outside the app there is no saved profile, so a stand-by profile is built
    /// from the live mapping with current-user credentials.
    /// </summary>
    private async void EditSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        if (MappedDrivesList.SelectedItem is not MappedDrive selected) return;

        ConnectionProfile profile = _profileService.LoadProfiles()
            .FirstOrDefault(p => p.DriveLetter.Equals(selected.DriveLetter, StringComparison.OrdinalIgnoreCase))
            ?? new ConnectionProfile
            {
                DriveLetter = selected.DriveLetter,
                RemotePath = selected.RemotePath,
                UseCurrentWindowsCredentials = true,
                ReconnectAtSignIn = true
            };

        // The selected drive's own letter is passed as include so it stays selectable even though
        // it is in use.
        var editor = new ConnectionEditorWindow(GetAvailableDriveLetters(selected.DriveLetter), profile) { Owner = this };
        editor.SetPaidFeaturesEnabled(IsPaidFeatureEnabled);
        if (editor.ShowDialog() != true) return;

        await ConnectEditedProfileAsync(editor, profile);
    }

    /// <summary>
    /// Maps the profile from the editor and saves it only after success, so a failed attempt never
    /// alters the stored profile. original is the saved profile the editor was opened with, null
    /// when adding.
    /// </summary>
    private async Task ConnectEditedProfileAsync(ConnectionEditorWindow editor, ConnectionProfile? original = null)
    {
        ConnectionProfile profile = editor.Profile;
        try
        {
            // When the editor has no new password for an alternate account, the stored encrypted one
            // is reused, decrypted with the identity of the profile it was saved under, since the edit
            // may have changed the letter, path or username.
            string? password = editor.TakePassword();
            if (!profile.UseCurrentWindowsCredentials && string.IsNullOrEmpty(password) && profile.HasSavedCredential)
            {
                password = _credentialService.Decrypt(profile.EncryptedPassword, (original ?? profile).CredentialIdentity);
            }

            ConnectionOperationResult result = await _connectionEngine.MapAsync(
                profile,
                password,
                editor.ReplaceExisting,
                TimeSpan.FromSeconds(_settings.OperationTimeoutSeconds));

            // Error 1219 is the case in which Windows already holds a session to that server under
            // another credential identity.
            if (!result.Success && result.WindowsErrorCode == 1219)
            {
                // If any lettered drive on that server is still mapped, sessions are not dropped, so
                // those drives are kept and only the message is replaced.
                if (_driveService.HasMappedDriveOnServer(profile.RemotePath))
                {
                    result = result with
                    {
                        Message = "Windows is already using different credentials for this server. Existing drives on that server were preserved. Disconnect those drives individually before changing the server credential identity."
                    };
                }
                else if (MessageBox.Show(this,
                    "Windows has a hidden or visible session to the server for " + profile.RemotePath +
                    " using another credential identity. This session may exist even when no drive letter is mapped.\n\n" +
                    "Disconnect sessions to only this server and retry?",
                    "Different credentials already in use",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // Runs on a worker thread so the window stays responsive; the retry forces
                    // replaceExisting because the letter may have been partly claimed.
                    await Task.Run(() => _driveService.DisconnectActiveConnectionsToServer(profile.RemotePath));
                    result = await _connectionEngine.MapAsync(
                        profile,
                        password,
                        replaceExisting: true,
                        TimeSpan.FromSeconds(_settings.OperationTimeoutSeconds));
                }
            }

            if (!result.Success)
            {
                MessageBox.Show(this, result.Message, "Connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
                SetStatus(result.Message, false);
                return;
            }

            // The password is encrypted only after a successful connection and only when the user
            // asked to save it for an alternate account.
            if (!profile.UseCurrentWindowsCredentials && !string.IsNullOrEmpty(password) && editor.SaveCredential)
            {
                profile.EncryptedPassword = _credentialService.Encrypt(password, profile.CredentialIdentity);
            }
            // Clearing LastError and stamping the time mark the profile as last known good before it
            // is upserted.
            profile.LastConnectedAt = DateTimeOffset.Now;
            profile.LastError = null;
            _profileService.UpsertProfile(profile);
            RefreshSavedProfiles();
            RefreshMappedDrives();
            PopulateDriveLetters();
            SetStatus($"{profile.DriveLetter} connected.", true);

            if (editor.OpenAfterConnecting) OpenDrive(profile.DriveLetter);
        }
        catch (Exception ex)
        {
            // Decrypting, closing server sessions or saving may throw; the error is shown here
            // instead of escaping the async void click handler.
            SetStatus(ex.Message, false);
            MessageBox.Show(this, ex.Message, "Connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Re-maps the selected drive from its saved profile, disabling Edit and Reconnect meanwhile so
    /// the same row cannot be started twice.
    /// </summary>
    private async void ReconnectSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        if (MappedDrivesList.SelectedItem is not MappedDrive selected) return;
        EditSelectedButton.IsEnabled = false;
        ReconnectSelectedButton.IsEnabled = false;
        DashboardDetailText.Text = $"Reconnecting {selected.DriveLetter}...";

        ConnectionProfile? profile = _profileService.LoadProfiles().FirstOrDefault(p =>
            p.DriveLetter.Equals(selected.DriveLetter, StringComparison.OrdinalIgnoreCase));
        // Without a saved profile there are no credentials to reuse, so the buttons are restored
        // and the editor is opened instead.
        if (profile is null)
        {
            EditSelectedButton.IsEnabled = true;
            ReconnectSelectedButton.IsEnabled = true;
            MessageBox.Show(this, "This drive has no saved connection profile. Edit it first to confirm its connection details and credentials.", "Connection details required", MessageBoxButton.OK, MessageBoxImage.Information);
            EditSelectedButton_Click(sender, e);
            return;
        }

        string? password = null;
        try
        {
            // Current-user profiles reconnect with a null password; alternate accounts need a
            // stored encrypted one.
            if (!profile.UseCurrentWindowsCredentials && profile.HasSavedCredential)
            {
                password = _credentialService.Decrypt(profile.EncryptedPassword, profile.CredentialIdentity);
            }
            else if (!profile.UseCurrentWindowsCredentials)
            {
                MessageBox.Show(this, "No encrypted password is saved for this connection. Edit the connection and enter its password before reconnecting.", "Password required", MessageBoxButton.OK, MessageBoxImage.Information);
                EditSelectedButton_Click(sender, e);
                // This return is inside the try block, so the finally block still re-enables the
                // buttons.
                return;
            }

            // replaceExisting is forced so a stale or broken mapping on the same letter is
            // overwritten.
            var result = await _connectionEngine.MapAsync(
                profile,
                password,
                replaceExisting: true,
                TimeSpan.FromSeconds(_settings.OperationTimeoutSeconds));
            SetStatus(result.Success ? $"{selected.DriveLetter} reconnected successfully." : "Reconnect failed: " + result.Message, result.Success);
            RefreshMappedDrives();
            MessageBox.Show(this, result.Success ? $"{selected.DriveLetter} is connected to {selected.RemotePath}." : result.Message, result.Success ? "Reconnect complete" : "Reconnect failed", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            SetStatus("Reconnect failed: " + ex.Message, false);
            MessageBox.Show(this, ex.Message, "Reconnect failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Buttons are re-enabled from the current selection rather than the original one,
            // because the selection may have changed while awaiting.
            password = null;
            EditSelectedButton.IsEnabled = MappedDrivesList.SelectedItem is MappedDrive;
            ReconnectSelectedButton.IsEnabled = MappedDrivesList.SelectedItem is MappedDrive;
        }
    }

    /// <summary>
    /// Fills the inline form's letter list with D: through Z: minus letters in use, keeping
    /// includeMappedLetter even if taken.
    /// </summary>
    private void PopulateDriveLetters(string? includeMappedLetter = null)
    {
        HashSet<char> used = DriveInfo.GetDrives()
            .Select(d => char.ToUpperInvariant(d.Name[0]))
            .ToHashSet();

        var letters = Enumerable.Range('D', 'Z' - 'D' + 1)
            .Select(i => (char)i)
            .Where(letter => !used.Contains(letter) ||
                             (!string.IsNullOrWhiteSpace(includeMappedLetter) &&
                              letter == char.ToUpperInvariant(includeMappedLetter[0])))
            .Select(letter => $"{letter}:")
            .ToList();

        DriveLetterBox.ItemsSource = letters;
        // Only the first character is used and uppercased, so "t:" or "T:\" both become "T:".
        string? selected = string.IsNullOrWhiteSpace(includeMappedLetter) ? null : $"{char.ToUpperInvariant(includeMappedLetter[0])}:";
        // Selection order: the requested letter if it is in the list, else S: when free, else the
        // first free letter, or null when none remain.
        DriveLetterBox.SelectedItem = selected is not null && letters.Contains(selected)
            ? selected
            : letters.Contains("S:") ? "S:" : letters.FirstOrDefault();
    }

    /// <summary>
    /// Shows the username and password fields only for the alternate-account choice.
    /// </summary>
    private void AuthModeChanged(object sender, RoutedEventArgs e)
    {
        // Checked on CurrentUserRadio fires while the XAML is still loading, before the later
        // named elements exist, hence the null guard.
        if (CredentialsPanel is null || SpecificUserRadio is null) return;
        CredentialsPanel.Visibility = SpecificUserRadio.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Switching back to the current user discards any typed password.
        if (SpecificUserRadio.IsChecked != true) PasswordBox?.Clear();
    }

    /// <summary>
    /// Maps directly through NetworkDriveService on the UI thread using the inline form, then saves
    /// the profile and returns the form to add mode.
    /// </summary>
    private void MapButton_Click(object sender, RoutedEventArgs e)
    {
        bool usesCredential = false;
        try
        {
            SetBusy(true, "Mapping drive...");
            // In remap mode the locked selected letter wins over the combo box; with neither, the
            // exception lands in the outer catch and becomes the error message.
            string driveLetter = _remapDriveLetter ?? DriveLetterBox.SelectedItem?.ToString()
                ?? throw new InvalidOperationException("Select a drive letter.");
            // The path is passed to MapDrive as typed; only the saved profile trims spaces and
            // trailing backslashes.
            string remotePath = NetworkPathBox.Text;
            string? username = null;
            string? password = null;

            // Both fields are checked before any network call; an empty username or password
            // throws into the outer catch.
            if (SpecificUserRadio.IsChecked == true)
            {
                usesCredential = true;
                username = UsernameBox.Text.Trim();
                password = PasswordBox.Password;
                if (string.IsNullOrWhiteSpace(username))
                    throw new InvalidOperationException("Enter the username for the alternate account.");
                if (string.IsNullOrEmpty(password))
                    throw new InvalidOperationException("Enter the password for the alternate account.");
            }

            try
            {
                _driveService.MapDrive(
                    driveLetter,
                    remotePath,
                    PersistentCheck.IsChecked == true,
                    ReplaceCheck.IsChecked == true,
                    username,
                    password);
            }
            catch (Win32Exception ex)
                when (ex.NativeErrorCode == 1219 && _remapDriveLetter is not null)
            {
                var confirmed = MessageBox.Show(this,
                    "Windows still has an active connection to this server using a different credential identity. This can happen when changing between domain forms such as DOMAIN and DOMAIN.LOCAL.\n\n" +
                    "DorviTia can close active sessions to this server and retry using exactly the credentials you entered. Persistent reconnect profiles for other drive letters will be kept.\n\n" +
                    "Disconnect those sessions and retry?",
                    "Different credentials already in use",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                // Declining rethrows the original Win32Exception, which the outer catch reports.
                if (confirmed != MessageBoxResult.Yes) throw;
                // Active sessions to the server are closed so the retry can authenticate with
                // exactly the typed credentials.
                _driveService.DisconnectActiveConnectionsToServer(remotePath);
                _driveService.MapDrive(
                    driveLetter,
                    remotePath,
                    PersistentCheck.IsChecked == true,
                    replaceExisting: true,
                    username,
                    password);
            }

            SetStatus(driveLetter + " mapped successfully.", true);
            // The profile is written only after MapDrive succeeds; the following lines then put
            // the form back into add mode.
            SaveConnectionProfile(driveLetter, remotePath, username, password);
            _remapDriveLetter = null;
            MappedDrivesList.SelectedItem = null;
            MapButton.Content = "Map drive";

            SaveCredentialCheck.IsChecked = false;
            PopulateDriveLetters();
            RefreshMappedDrives();

            if (OpenAfterCheck.IsChecked == true)
            {
                OpenDrive(driveLetter);
            }
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, false);
            MessageBox.Show(this, ex.Message, "Drive mapping failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Clears the password box only when an alternate account was used, whether the mapping
            // succeeded or not.
            if (usesCredential) PasswordBox.Clear();
            SetBusy(false);
        }
    }

    /// <summary>
    /// Leaves remap mode as well as reloading the list, so the letter box is unlocked and the
    /// button reads Map drive again.
    /// </summary>
    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        _remapDriveLetter = null;
        RefreshMappedDrives();
        PopulateDriveLetters();
        DriveLetterBox.IsEnabled = true;
        MapButton.Content = "Map drive";
        SetStatus("Drive list refreshed.");
    }

    /// <summary>
    /// Exports only drives Windows reports as mapped now; saved profiles without a live mapping are
    /// not included.
    /// </summary>
    private void ExportCsvButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var drives = _driveService.GetMappedDrives();
            if (drives.Count == 0)
            {
                MessageBox.Show(this, "There are no mapped drives to export.", "Nothing to export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export mapped drives",
                Filter = "CSV files (*.csv)|*.csv",
                DefaultExt = ".csv",
                AddExtension = true,
                FileName = $"Galmenix-mapped-drives-{DateTime.Now:yyyy-MM-dd}.csv"
            };
            // The suggested file name carries today's date in yyyy-MM-dd form.
            if (dialog.ShowDialog(this) != true) return;

            DriveCsvService.Export(dialog.FileName, drives);
            SetStatus($"Exported {drives.Count} mapped drive(s).", true);
            MessageBox.Show(this,
                "The mapped-drive list was exported successfully. Credentials were not included.",
                "Export complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, false);
            MessageBox.Show(this, ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Import runs in stages: read the CSV, label each row against live mappings, let the user pick
    /// rows and a credential mode, resolve letter conflicts, then map and save each row
    /// independently.
    /// </summary>
    private async void ImportCsvButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new OpenFileDialog
            {
                Title = "Import mapped drives",
                Filter = "CSV files (*.csv)|*.csv",
                CheckFileExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog(this) != true) return;

            IReadOnlyList<DriveImportEntry> entries = DriveCsvService.Import(dialog.FileName);

            var existing = _driveService.GetMappedDrives()
                .ToDictionary(d => d.DriveLetter, d => d, StringComparer.OrdinalIgnoreCase);
            foreach (DriveImportEntry entry in entries)
            {
                // Example: a row for S: with \\srv\a while S: is mapped to \\srv\b becomes "Letter
                // conflict"; the same path (case ignored) becomes "Already mapped"; a free letter
                // becomes "Ready".
                entry.ReviewStatus = existing.TryGetValue(entry.DriveLetter, out MappedDrive? current)
                    ? current.RemotePath.Equals(entry.RemotePath, StringComparison.OrdinalIgnoreCase)
                        ? "Already mapped"
                        : "Letter conflict"
                    : "Ready";
            }

            var options = new ImportOptionsWindow(entries) { Owner = this };
            options.SetPaidFeaturesEnabled(IsPaidFeatureEnabled);
            if (options.ShowDialog() != true) return;

            // IsSelected is set on the entries by the options dialog.
            List<DriveImportEntry> selectedEntries = entries.Where(x => x.IsSelected).ToList();
            if (selectedEntries.Count == 0)
            {
                SetStatus("Import cancelled: no rows selected.");
                return;
            }

            // All conflicts are settled, and any existing drives moved, before a single imported
            // row is mapped.
            if (!await ResolveImportConflictsAsync(selectedEntries))
            {
                return;
            }

            // A masked password is never stored in the CSV. When one shared
            // account is selected, prompt once and reuse it only for this
            // user-initiated import operation.
            string? commonUsername = options.CredentialMode == ImportCredentialMode.OneAccountForAll
                ? options.Username
                : null;
            // The shared password is taken once and reused for every row in this import.
            string? commonPassword = options.CredentialMode == ImportCredentialMode.OneAccountForAll
                ? options.TakePassword()
                : null;

            int imported = 0;
            var failures = new List<string>();
            try
            {
                foreach (DriveImportEntry entry in selectedEntries)
                {
                    SetStatus($"Importing {entry.DriveLetter} from {entry.RemotePath}...");
                    string? username = commonUsername;
                    string? password = commonPassword;

                    // Per-drive mode asks for credentials on each row; cancelling a prompt stops
                    // the whole loop and records that row as not imported.
                    if (options.CredentialMode == ImportCredentialMode.PerDrive)
                    {
                        var prompt = new CredentialPromptWindow(entry) { Owner = this };
                        if (prompt.ShowDialog() != true)
                        {
                            failures.Add(entry.DriveLetter + ": import cancelled before this drive.");
                            break;
                        }
                        username = prompt.Username;
                        password = prompt.TakePassword();
                    }
                    else if (options.CredentialMode == ImportCredentialMode.CurrentWindowsAccount)
                    {
                        username = null;
                        password = null;
                    }

                    // A failing row is recorded and the loop moves on, so one bad path does not
                    // stop the rest.
                    try
                    {
                        await MapImportedDriveAsync(entry, options.ReplaceExisting, username, password);
                        // The profile is saved only after its mapping succeeds.
                        SaveImportedProfile(entry, username, password, options.SaveImportedCredentials);
                        imported++;
                    }
                    catch (Exception entryEx)
                    {
                        failures.Add(entry.DriveLetter + ": " + entryEx.Message);
                    }
                    finally
                    {
                        if (options.CredentialMode == ImportCredentialMode.PerDrive)
                        {
                            password = null;
                        }
                    }
                }
            }
            finally
            {
                commonPassword = null;
            }

            RefreshMappedDrives();
            PopulateDriveLetters();
            // Example: 5 selected with 2 failures gives "Imported 3 of 5 selected drive
            // mapping(s)." followed by each failure line; only the first line goes to the status
            // text.
            string summary = $"Imported {imported} of {selectedEntries.Count} selected drive mapping(s).";
            if (failures.Count > 0)
            {
                summary += "\n\n" + string.Join("\n", failures);
            }

            SetStatus(summary.Split('\n')[0], failures.Count == 0);
            MessageBox.Show(this, summary,
                failures.Count == 0 ? "Import complete" : "Import completed with issues", MessageBoxButton.OK,
                failures.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, false);
            MessageBox.Show(this, ex.Message, "Import failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Asks about every conflicting row first and applies the chosen moves afterwards; returns
    /// false if the user cancels or a move fails, which ends the import.
    /// </summary>
    private async Task<bool> ResolveImportConflictsAsync(List<DriveImportEntry> entries)
    {
        var existing = _driveService.GetMappedDrives()
            .ToDictionary(x => x.DriveLetter, x => x, StringComparer.OrdinalIgnoreCase);
        // Letters already claimed by selected rows; new-letter choices exclude these, and each
        // choice is added, so no two drives are offered the same letter.
        var reserved = entries.Select(x => x.DriveLetter).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var conflicts = new List<(MappedDrive Existing, string NewLetter)>();

        foreach (DriveImportEntry entry in entries.ToList())
        {
            // Rows whose letter is free, or already mapped to the same path, need no decision.
            if (!existing.TryGetValue(entry.DriveLetter, out MappedDrive? current) ||
                current.RemotePath.Equals(entry.RemotePath, StringComparison.OrdinalIgnoreCase))
            {
                continue; // Same mapping, or no mapping conflict.
            }

            List<string> nextLetters = GetAvailableDriveLetters()
                .Where(x => !reserved.Contains(x))
                .ToList();
            var conflict = new ImportConflictWindow(current, entry, nextLetters) { Owner = this };
            if (conflict.ShowDialog() != true)
            {
                SetStatus("Import cancelled. Existing drives were not replaced.");
                return false;
            }

            // Relies on the dialog setting SelectedNewLetter whenever it returns true.
            string newLetter = conflict.SelectedNewLetter;
            reserved.Add(newLetter);
            // Moving the imported row releases its original letter from the reserved set;
            // otherwise the existing drive is queued to move to the new letter.
            if (conflict.Choice == ImportConflictChoice.MoveImported)
            {
                reserved.Remove(entry.DriveLetter);
                entry.DriveLetter = newLetter;
                entry.ReviewStatus = "Reassigned";
            }
            else
            {
                conflicts.Add((current, newLetter));
            }
        }

        // Moves run in order and the first failure stops the import; drives already moved stay on
        // their new letters.
        foreach (var move in conflicts)
        {
            try
            {
                await MoveExistingDriveAsync(move.Existing, move.NewLetter);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "The current mapping on " + move.Existing.DriveLetter + " could not be moved. No CSV mapping replaced it.\n\n" + ex.Message,
                    "Import conflict was not applied", MessageBoxButton.OK, MessageBoxImage.Error);
                RefreshMappedDrives();
                PopulateDriveLetters();
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Moves a live mapping to another letter: map the new letter, disconnect the old one, then
    /// re-key the saved profile.
    /// </summary>
    private async Task MoveExistingDriveAsync(MappedDrive existing, string newLetter)
    {
        ConnectionProfile? oldProfile = _profileService.LoadProfiles().FirstOrDefault(p =>
            p.DriveLetter.Equals(existing.DriveLetter, StringComparison.OrdinalIgnoreCase) &&
            p.RemotePath.Equals(existing.RemotePath, StringComparison.OrdinalIgnoreCase));
        string? clearPassword = null;
        // The saved password is decrypted up front because it is re-encrypted for the moved
        // profile's CredentialIdentity rather than copied.
        if (oldProfile?.HasSavedCredential == true)
        {
            clearPassword = _credentialService.Decrypt(oldProfile.EncryptedPassword, oldProfile.CredentialIdentity);
        }

        // The new letter is mapped with the existing session's credentials and without replace, so
        // a letter taken in the meantime fails instead of being overwritten.
        await Task.Run(() => _driveService.MapDrive(
            newLetter,
            existing.RemotePath,
            persistent: existing.ReconnectAtSignIn,
            replaceExisting: false));
        try
        {
            // If removing the old letter fails, the new one is disconnected again so the drive is
            // not left mapped twice, and the error is rethrown to the caller.
            await Task.Run(() => _driveService.Disconnect(existing.DriveLetter, removePersistentMapping: true, force: true));
        }
        catch
        {
            try { _driveService.Disconnect(newLetter, true, true); } catch { /* best effort */ }
            throw;
        }

        if (oldProfile is not null)
        {
            // The profile is rebuilt with the same Id and settings under the new letter; the
            // password is added separately below.
            var moved = new ConnectionProfile
            {
                Id = oldProfile.Id,
                DriveLetter = newLetter,
                RemotePath = oldProfile.RemotePath,
                Username = oldProfile.Username,
                UseCurrentWindowsCredentials = oldProfile.UseCurrentWindowsCredentials,
                ReconnectAtSignIn = oldProfile.ReconnectAtSignIn,
                AutoReconnect = oldProfile.AutoReconnect,
                LastConnectedAt = oldProfile.LastConnectedAt,
                LastError = oldProfile.LastError
            };
            if (clearPassword is not null)
            {
                moved.EncryptedPassword = _credentialService.Encrypt(clearPassword, moved.CredentialIdentity);
            }

            // The old entry is removed before the upsert so the profile list never holds both
            // letters.
            _profileService.RemoveProfile(oldProfile.DriveLetter, oldProfile.RemotePath);
            _profileService.UpsertProfile(moved);
        }
        _diagnostics.Write("drive_reassigned", existing.DriveLetter + " moved to " + newLetter + " before CSV import.");
    }

    /// <summary>
    /// Maps one imported row off the UI thread, handling credential conflicts with the server the
    /// same way the editor flow does.
    /// </summary>
    private async Task MapImportedDriveAsync(DriveImportEntry entry, bool replaceExisting, string? username, string? password)
    {
        // Server sessions cannot use multiple credential identities at once,
        // so make replacement deterministic for explicit alternate accounts.
        bool needsServerCleanup = !string.IsNullOrWhiteSpace(username) &&
                                  replaceExisting &&
                                  !await Task.Run(() => _driveService.HasMappedDriveOnServer(entry.RemotePath));
        if (needsServerCleanup)
        {
            await Task.Run(() => _driveService.DisconnectActiveConnectionsToServer(entry.RemotePath));
        }

        try
        {
            // The reconnect-at-sign-in flag from the CSV takes effect only under a verified Paid
            // licence.
            await Task.Run(() => _driveService.MapDrive(
                entry.DriveLetter,
                entry.RemotePath,
                entry.ReconnectAtSignIn && IsPaidFeatureEnabled,
                replaceExisting,
                username,
                password));
        }
        catch (Win32Exception ex)
            when (ex.NativeErrorCode == 1219)
        {
            // A lettered drive on the same server blocks the retry, so existing mappings are never
            // dropped silently.
            if (_driveService.HasMappedDriveOnServer(entry.RemotePath))
            {
                throw new InvalidOperationException(
                    "Windows is already using different credentials for this server. Existing mapped drives were preserved. Choose matching credentials or disconnect those drives individually first.",
                    ex);
            }

            var confirmed = MessageBox.Show(this,
                "Windows has another active connection to the server for " + entry.RemotePath +
                " using a different credential identity.\n\n" +
                "Disconnect active sessions to that server and retry this drive? Persistent profiles for other letters will be kept.",
                "Different credentials already in use", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Declining rethrows the Win32Exception, which the import loop records as this row's
            // failure.
            if (confirmed != MessageBoxResult.Yes) throw;
            await Task.Run(() => _driveService.DisconnectActiveConnectionsToServer(entry.RemotePath));
            await Task.Run(() => _driveService.MapDrive(
                entry.DriveLetter,
                entry.RemotePath,
                entry.ReconnectAtSignIn && IsPaidFeatureEnabled,
                replaceExisting: true,
                username,
                password));
        }
    }

    /// <summary>
    /// Saves the profile for an imported row; AutoReconnect needs Paid plus either current-user
    /// credentials or a saved password. Example: Paid with an alternate account and saving off
    /// gives false, because a later reconnect would have no password.
    /// </summary>
    private void SaveImportedProfile(DriveImportEntry entry, string? username, string? password, bool saveAlternateCredential)
    {
        bool useCurrentWindows = string.IsNullOrWhiteSpace(username);
        var profile = new ConnectionProfile
        {
            DriveLetter = entry.DriveLetter,
            RemotePath = entry.RemotePath,
            Username = username,
            UseCurrentWindowsCredentials = useCurrentWindows,
            ReconnectAtSignIn = entry.ReconnectAtSignIn && IsPaidFeatureEnabled,
            AutoReconnect = IsPaidFeatureEnabled && (useCurrentWindows || saveAlternateCredential)
        };

        // The password is encrypted when the new profile already reports a saved credential, or
        // when an alternate account was used and saving was requested.
        if (profile.HasSavedCredential && password is not null)
        {
            profile.EncryptedPassword = _credentialService.Encrypt(password, profile.CredentialIdentity);
        }
        else if (!useCurrentWindows && saveAlternateCredential && password is not null)
        {
            profile.EncryptedPassword = _credentialService.Encrypt(password, profile.CredentialIdentity);
        }

        _profileService.UpsertProfile(profile);
        RefreshSavedProfiles();
    }

    private void OpenSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        if (MappedDrivesList.SelectedItem is not MappedDrive drive)
        {
            SetStatus("Select a mapped drive first.", false);
            return;
        }

        OpenDrive(drive.DriveLetter);
    }

    /// <summary>
    /// Asks for confirmation, then removes the saved profile before disconnecting, so the profile
    /// is gone even if the disconnect throws.
    /// </summary>
    private void DisconnectSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        if (MappedDrivesList.SelectedItem is not MappedDrive drive)
        {
            SetStatus("Select a mapped drive first.", false);
            return;
        }

        if (MessageBox.Show(
                this,
                $"Disconnect {drive.DriveLetter} from {drive.RemotePath}?",
                "Disconnect network drive",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        _profileService.RemoveProfile(drive.DriveLetter, drive.RemotePath);
        RefreshSavedProfiles();

        try
        {
            // Drops the drive letter and may also close the server session if nothing else uses
            // it.
            _driveService.DisconnectAndCloseUnusedServerSession(drive.DriveLetter, drive.RemotePath);
            SetStatus($"{drive.DriveLetter} disconnected.", true);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, false);
            MessageBox.Show(this, ex.Message, "Disconnect failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs whether or not the disconnect failed, so the list shows what Windows really
            // has.
            RefreshMappedDrives();
            PopulateDriveLetters();
        }
    }

    /// <summary>
    /// Merges live mappings with saved profiles by drive letter; a profile with no live mapping is
    /// shown as "Saved / unavailable". Example: live S: and a saved T: give two rows, S: with its
    /// real status and T: as saved.
    /// </summary>
    private void RefreshMappedDrives()
    {
        try
        {
            List<ConnectionProfile> profiles = _profileService.LoadProfiles();
            List<MappedDrive> drives = _driveService.GetMappedDrives().ToList();
            foreach (var drive in drives)
            {
                ConnectionProfile? profile = profiles.FirstOrDefault(p => p.DriveLetter.Equals(drive.DriveLetter, StringComparison.OrdinalIgnoreCase));
                // A live drive with no matching profile shows no saved password and no
                // last-connected time.
                drive.HasSavedCredential = profile?.HasSavedCredential ?? false;
                drive.LastConnectedAt = profile?.LastConnectedAt;
            }
            foreach (var profile in profiles.Where(p => !drives.Any(d => d.DriveLetter.Equals(p.DriveLetter, StringComparison.OrdinalIgnoreCase))))
            {
                drives.Add(new MappedDrive
                {
                    DriveLetter = profile.DriveLetter,
                    RemotePath = profile.RemotePath,
                    Status = "Saved / unavailable",
                    ReconnectAtSignIn = profile.ReconnectAtSignIn,
                    HasSavedCredential = profile.HasSavedCredential,
                    LastConnectedAt = profile.LastConnectedAt
                });
            }
            // Sorted by the "X:" string, which is alphabetical letter order.
            drives = drives.OrderBy(d => d.DriveLetter).ToList();
            MappedDrivesList.ItemsSource = drives;
            EmptyStatePanel.Visibility = drives.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            SetStatus("Could not enumerate mapped drives: " + ex.Message, false);
        }
    }

    /// <summary>
    /// A selection puts the inline form into remap mode: path filled in, letter locked to the
    /// selected drive and replace checked.
    /// </summary>
    private void MappedDrivesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = MappedDrivesList.SelectedItem as MappedDrive;
        bool hasSelection = selected is not null;
        OpenSelectedButton.IsEnabled = hasSelection;
        DisconnectSelectedButton.IsEnabled = hasSelection;
        EditSelectedButton.IsEnabled = hasSelection;
        ReconnectSelectedButton.IsEnabled = hasSelection;
        DashboardDetailText.Text = selected is null
            ? "Select a connection to view and manage it."
            : $"{selected.DriveLetter}  {selected.RemotePath}  •  {selected.Status}";

        if (selected is not null)
        {
            _remapDriveLetter = selected.DriveLetter;

            NetworkPathBox.Text = selected.RemotePath;
            PopulateDriveLetters(selected.DriveLetter);
            DriveLetterBox.IsEnabled = false;
            ReplaceCheck.IsChecked = true;
            // The save-password box reflects whether the saved profile already holds an encrypted
            // password.
            SaveCredentialCheck.IsChecked = _profileService.LoadProfiles()
                .FirstOrDefault(p => p.DriveLetter.Equals(selected.DriveLetter, StringComparison.OrdinalIgnoreCase))?.HasSavedCredential == true;
            MapButton.Content = "Remap drive";
            SetStatus("Edit the path or credentials, then remap " + selected.DriveLetter + ".");
        }
    }

    private void NewMappingButton_Click(object sender, RoutedEventArgs e)
    {
        ResetMappingForm(focusNetworkPath: true);
    }

    /// <summary>
    /// Returns the inline form to add mode and restores defaults from _settings, including the
    /// Updates tab checkboxes, so unsaved changes there are reset too.
    /// </summary>
    private void ResetMappingForm(bool focusNetworkPath)
    {
        _remapDriveLetter = null;
        MappedDrivesList.SelectedItem = null;
        NetworkPathBox.Clear();
        UsernameBox.Clear();
        PasswordBox.Clear();
        CurrentUserRadio.IsChecked = true;
        OpenAfterCheck.IsChecked = _settings.OpenAfterMappingByDefault;
        // The ! operator assumes AddUpdatesTab has already run, which the constructor ensures.
        _checkUpdatesOnLaunchCheck!.IsChecked = _settings.CheckForUpdatesOnLaunch;
        _automaticUpdateChecksCheck!.IsChecked = _settings.AutomaticUpdateChecks;
        ReplaceCheck.IsChecked = true;
        SaveCredentialCheck.IsChecked = false;
        PopulateDriveLetters();
        DriveLetterBox.IsEnabled = true;
        MapButton.Content = "Map drive";
        SetStatus("Ready for a new mapping.");
        if (focusNetworkPath) NetworkPathBox.Focus();
    }

    /// <summary>
    /// Runs as a preview on the root grid, so it sees every left click before child controls do; it
    /// acts only while a dashboard row is selected.
    /// </summary>
    private void WindowContent_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (MappingCard.Visibility != Visibility.Visible ||
            MappedDrivesList.SelectedItem is not MappedDrive ||
            e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        // Keep the active mapping form when the user is interacting with it,
        // using a another profile item, or using its row action buttons.
        // Blank space in the dashboard should always return the app to Add.
        bool selectedAnotherDrive = ItemsControl.ContainerFromElement(MappedDrivesList, source) is ListViewItem;
        bool interactingWithMappingForm = IsDescendantOf(source, MappingCard);
        bool actionButton = IsDescendantOf(source, EditSelectedButton) || IsDescendantOf(source, ReconnectSelectedButton) ||
            IsDescendantOf(source, OpenSelectedButton) || IsDescendantOf(source, DisconnectSelectedButton);

        // Any other click leaves remap mode without moving focus.
        if (!selectedAnotherDrive && !interactingWithMappingForm && !actionButton)
        {
            ResetMappingForm(focusNetworkPath: false);
        }
    }

    /// <summary>
    /// Walks upward from element through GetParent until ancestor is met; the element itself counts
    /// as its own descendant.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject? element, DependencyObject ancestor)
    {
        for (var current = element; current is not null; current = GetParent(current))
        {
            if (ReferenceEquals(current, ancestor)) return true;
        }
        return false;
    }

    /// <summary>
    /// The visual parent of a Visual or Visual3D, else the logical parent, since a click's
    /// OriginalSource can be a content element such as a Run.
    /// </summary>
    private static DependencyObject? GetParent(DependencyObject element)
        => element is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);

    private static void OpenDrive(string driveLetter)
    {
        // The trailing backslash makes Explorer open the drive root, e.g. "S:\".
        Process.Start(new ProcessStartInfo("explorer.exe", driveLetter + "\\") { UseShellExecute = true });
    }

    /// <summary>
    /// Startup sequence: load settings, set up the licence, start the licence timer, create the
    /// tray, fill the settings controls, start timers, then run the optional update check and
    /// launch reconnect.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        _settings = _profileService.LoadSettings();
        // The flag is held only while setting SelectedIndex, which raises SelectionChanged
        // synchronously.
        _loadingSettings = true;
        LicenseTierBox.SelectedIndex = _settings.LicenseTier.Equals("Paid", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        _loadingSettings = false;
        LicenseEmailBox.Text = _licenseService.CustomerEmail;
        // The licence service is initialised only for the Paid tier, so Free installs make no
        // licence calls at launch.
        if (_settings.LicenseTier.Equals("Paid", StringComparison.OrdinalIgnoreCase))
        {
            await _licenseService.InitializeAsync();
            _diagnostics.Write("license_check", _licenseService.Status);
        }
        RefreshLicenseView();
        ApplyLicenseGates();
        _licenseTimer.Start();

        // --startup marks a launch after Windows sign-in; it is logged here and also forces the
        // reconnect check below.
        string[] arguments = Environment.GetCommandLineArgs();
        _diagnostics.Write(
            "app_started",
            arguments.Any(a => a.Equals("--startup", StringComparison.OrdinalIgnoreCase))
                ? "Started automatically after Windows sign-in."
                : "Started interactively.");

        if (_tray is null)
        {
            // Tray actions may come from outside the dispatcher, so reconnect is marshalled onto
            // the UI thread with Dispatcher.Invoke.
            _tray = new TrayService(
                show: ShowFromTray,
                reconnect: () =>
                {
                    Dispatcher.Invoke(() => ReconnectSavedProfiles(showSummary: true));
                },
                exit: ExitFromTray);
        }

        ReconnectOnLaunchCheck.IsChecked = _settings.ReconnectOnLaunch;
        PeriodicReconnectCheck.IsChecked = _settings.PeriodicReconnectEnabled;
        StartWithWindowsCheck.IsChecked = _settings.StartWithWindows;
        StartMinimizedCheck.IsChecked = _settings.StartMinimized;
        OpenAfterDefaultCheck.IsChecked = _settings.OpenAfterMappingByDefault;
        OpenAfterCheck.IsChecked = _settings.OpenAfterMappingByDefault;
        _checkUpdatesOnLaunchCheck!.IsChecked = _settings.CheckForUpdatesOnLaunch;
        _automaticUpdateChecksCheck!.IsChecked = _settings.AutomaticUpdateChecks;
        SaveCredentialCheck.IsChecked = false;
        // Falls back to the 5-minute entry when the stored interval is not in the list.
        SelectReconnectInterval(_settings.ReconnectIntervalMinutes);
        RefreshSavedProfiles();
        ConfigureUpdateTimer();
        RefreshLogView();

        if (_settings.CheckForUpdatesOnLaunch)
        {
            // Awaited before reconnecting, so a required update can shut the app down before any
            // drive is touched.
            await CheckForUpdatesAsync(showUpdatePrompt: true);
            // A required update has already started the shutdown, so no drive is touched.
            if (_forceExit) return;
        }

        // A --startup launch forces the check even with ReconnectOnLaunch off;
        // ReconnectSavedProfiles still requires a verified Paid licence.
        if (_settings.ReconnectOnLaunch ||
            arguments.Any(a => a.Equals("--startup", StringComparison.OrdinalIgnoreCase)))
        {
            _diagnostics.Write("automation", "Launch/sign-in connection check started.");
            ReconnectSavedProfiles(false);
        }
        if (arguments.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase))) WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Builds a profile from the inline form after a successful map; the remote path is trimmed and
    /// trailing backslashes removed, e.g. "\\srv\share\ " becomes "\\srv\share".
    /// </summary>
    private void SaveConnectionProfile(string drive, string path, string? username, string? password)
    {
        var profile = new ConnectionProfile
        {
            DriveLetter = drive,
            RemotePath = path.Trim().TrimEnd('\\'),
            Username = username,
            UseCurrentWindowsCredentials = string.IsNullOrWhiteSpace(username),
            ReconnectAtSignIn = PersistentCheck.IsChecked == true,
            AutoReconnect = IsPaidFeatureEnabled && (string.IsNullOrWhiteSpace(username) || SaveCredentialCheck.IsChecked == true)
        };
        // Saving the password needs all four: Paid, an alternate account, the save box ticked and
        // a password.
        if (IsPaidFeatureEnabled && !profile.UseCurrentWindowsCredentials && SaveCredentialCheck.IsChecked == true && password is not null)
        {
            profile.EncryptedPassword = _credentialService.Encrypt(password, profile.CredentialIdentity);
        }
        _profileService.UpsertProfile(profile);
        RefreshSavedProfiles();
    }

    /// <summary>
    /// Restores every AutoReconnect profile that is not already connected, counting results and
    /// optionally showing a summary; without Paid it logs and returns.
    /// </summary>
    private void ReconnectSavedProfiles(bool showSummary)
    {
        if (!IsPaidFeatureEnabled)
        {
            _diagnostics.Write("automation_skipped", "Reconnect automation was skipped because a verified Paid license is required.");
            RefreshLogView();

            SetStatus("Reconnect automation was skipped because a verified Paid license is required.", false);
            if (showSummary)
            {
                MessageBox.Show(this, "Reconnect automation was skipped because a verified Paid license is required.",
                    "Paid license required", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            return;
        }

        IReadOnlyList<MappedDrive> mappedDrives = _driveService.GetMappedDrives();
        // Only drives with Status "Connected" count as up; a listed but disconnected drive is
        // remapped.
        var connected = mappedDrives
            .Where(d => d.Status == "Connected")
            .Select(d => d.DriveLetter)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<ConnectionProfile> profiles = _profileService.LoadProfiles()
            .Where(p => p.AutoReconnect)
            .ToList();

        // Example: 4 auto profiles, 1 connected, 1 alternate account with no saved password and 2
        // that map fine gives checked 4, already 1, restored 2, failed 1.
        int alreadyConnected = profiles.Count(p => connected.Contains(p.DriveLetter));
        int reconnected = 0;
        int failed = 0;

        foreach (ConnectionProfile profile in profiles.Where(p => !connected.Contains(p.DriveLetter)))
        {
            string? username = null;
            string? password = null;
            try
            {
                if (!profile.UseCurrentWindowsCredentials)
                {
                    if (!profile.HasSavedCredential)
                    {
                        failed++;
                        // The continue runs inside the try, so the finally still clears the
                        // password variable.
                        continue;
                    }

                    username = profile.Username;
                    password = _credentialService.Decrypt(profile.EncryptedPassword, profile.CredentialIdentity);
                }

                // replaceExisting is forced so a stale mapping on the letter is overwritten.
                _driveService.MapDrive(
                    profile.DriveLetter,
                    profile.RemotePath,
                    profile.ReconnectAtSignIn,
                    replaceExisting: true,
                    username,
                    password);
                reconnected++;
                _diagnostics.Write("reconnect_success", $"{profile.DriveLetter} {profile.RemotePath}");
            }
            catch (Exception ex)
            {
                failed++;
                _diagnostics.Write("reconnect_failed", $"{profile.DriveLetter} {profile.RemotePath} {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                password = null;
            }
        }

        // The lists are refreshed only when something changed.
        if (reconnected > 0)
        {
            RefreshMappedDrives();
            PopulateDriveLetters();
        }

        _diagnostics.Write("automation_complete", $"Checked={profiles.Count}; already connected={alreadyConnected}; restored={reconnected}; failed={failed}.");
        RefreshLogView();
        if (failed > 0 && _settings.NotifyOnReconnectFailure)
        {
            _tray?.NotifyFailure($"{failed} saved connection(s) could not be reconnected.");
        }

        if (showSummary)
        {
            string message = $"Saved connections checked: {profiles.Count}\n" +
                             $"Already connected: {alreadyConnected}\n" +
                             $"Reconnected: {reconnected}\n" +
                             $"Failed or missing credentials: {failed}";
            SetStatus($"Connection check complete: {reconnected} restored, {failed} failed.", failed == 0);
            MessageBox.Show(this, message, "Connection check complete", MessageBoxButton.OK,
                failed == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Builds a fresh AppSettings from the Settings controls; the licence tier comes from the
    /// selected item's Tag, defaulting to Free.
    /// </summary>
    private void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        _settings = new AppSettings
        {
            LicenseTier = (LicenseTierBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Free",
            ReconnectOnLaunch = ReconnectOnLaunchCheck.IsChecked == true,
            PeriodicReconnectEnabled = PeriodicReconnectCheck.IsChecked == true,
            StartWithWindows = StartWithWindowsCheck.IsChecked == true,
            StartMinimized = StartMinimizedCheck.IsChecked == true,
            OpenAfterMappingByDefault = OpenAfterDefaultCheck.IsChecked == true,
            ReconnectIntervalMinutes = GetReconnectInterval(),
            CheckForUpdatesOnLaunch = _checkUpdatesOnLaunchCheck?.IsChecked == true,
            AutomaticUpdateChecks = _automaticUpdateChecksCheck?.IsChecked == true,
            // Preferences that are not shown on this page are carried over.
            CloseToTray = _settings.CloseToTray,
            NotifyOnReconnectFailure = _settings.NotifyOnReconnectFailure,
            ReconnectRetryCount = _settings.ReconnectRetryCount,
            ReconnectRetryDelaySeconds = _settings.ReconnectRetryDelaySeconds,
            OperationTimeoutSeconds = _settings.OperationTimeoutSeconds
        };

        // Without a verified Paid licence both reconnect switches are stored and shown as off,
        // whatever was ticked.
        if (!IsPaidFeatureEnabled)
        {
            // Reconnect automation requires a verified Paid license.
            _settings.ReconnectOnLaunch = false;
            _settings.PeriodicReconnectEnabled = false;
            ReconnectOnLaunchCheck.IsChecked = false;
            PeriodicReconnectCheck.IsChecked = false;
        }

        _profileService.SaveSettings(_settings);
        // Applies the startup registration and logs its resulting status.
        StartupService.SetEnabled(_settings.StartWithWindows, _settings.StartMinimized);
        _diagnostics.Write("startup_registration", StartupService.GetStatus());
        ConfigureReconnectTimer();
        ConfigureUpdateTimer();
        SetStatus("Settings saved.", true);
    }

    private void ConfigureUpdateTimer()
    {
        // Stopping first restarts the 24-hour countdown after every save.
        _updateTimer.Stop();
        if (_settings.AutomaticUpdateChecks) _updateTimer.Start();
    }

    private async void CheckForUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync(showUpdatePrompt: true, showNoUpdateMessage: true);
    }

    /// <summary>
    /// Updates the Updates tab from one server check; showUpdatePrompt controls the download prompt
    /// and showNoUpdateMessage the boxes for the failure and up-to-date cases.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool showUpdatePrompt, bool showNoUpdateMessage = false)
    {
        // Returns quietly if the Updates tab was never built.
        if (_updateStatusTitle is null) return;
        _updateStatusTitle.Text = "Checking for updates…";
        _updateStatusText!.Text = "Contacting Galmenix securely.";
        _lastUpdateResult = await _updateService.CheckAsync();
        UpdateCheckResult result = _lastUpdateResult;

        if (result.Error is not null)
        {
            _updateStatusTitle.Text = "Unable to check for updates";
            _updateStatusText.Text = result.Error;
            // ToString(3) shows only major.minor.build, e.g. 2.4.1.
            _updateDetailsText!.Text = $"Current version: {result.CurrentVersion.ToString(3)} • Last checked: {DateTime.Now:g}";
            _downloadUpdateButton!.IsEnabled = _releaseNotesButton!.IsEnabled = false;
            _diagnostics.Write("update_check_failed", result.Error);
            RefreshLogView();
            if (showNoUpdateMessage)
            {
                MessageBox.Show(this, "The app could not contact the update server. Please check your internet connection and try again.", "Update check", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }

        // Relies on the service setting Manifest whenever Error is null.
        UpdateManifest m = result.Manifest!;
        // Each button is enabled only for an absolute HTTPS link from the manifest.
        _downloadUpdateButton!.IsEnabled = IsSafeWebUrl(m.DownloadUrl);
        _releaseNotesButton!.IsEnabled = IsSafeWebUrl(m.ReleaseNotesUrl);
        _updateDetailsText!.Text = $"Current version: {result.CurrentVersion.ToString(3)}   •   Latest: {m.LatestVersion}   •   Minimum supported: {m.MinimumSupportedVersion}\n" +
                                   $"Release date: {m.ReleaseDate}   •   Last checked: {DateTime.Now:g}";
        if (!result.UpdateAvailable)
        {
            _updateStatusTitle.Text = "You are up to date";
            _updateStatusText.Text = "This is the latest available version.";
            _diagnostics.Write("update_check", "Up to date (" + result.CurrentVersion.ToString(3) + ").");
            RefreshLogView();
            if (showNoUpdateMessage) MessageBox.Show(this, "DorviTia is up to date.", "Update check", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _updateStatusTitle.Text = result.MustUpdate ? "Required update available" : "New update available";
        _updateStatusText.Text = string.IsNullOrWhiteSpace(m.Message) ? "Version " + m.LatestVersion + " is available." : m.Message;
        _diagnostics.Write("update_available", $"Version {m.LatestVersion}; mandatory={result.MustUpdate}.");
        RefreshLogView();
        if (!showUpdatePrompt) return;

        string message = $"DorviTia {m.LatestVersion} is available.\n\n{m.Message}\n\nDo you want to open the download page now?";
        if (MessageBox.Show(this, message, result.MustUpdate ? "Required update" : "Update available",
                MessageBoxButton.YesNo, result.MustUpdate ? MessageBoxImage.Warning : MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            OpenUpdateLink(m.DownloadUrl);
        }
        // A required update ends the app after the prompt, whether or not the download page was
        // opened.
        if (result.MustUpdate) ExitFromTray();
    }

    private void DownloadUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        UpdateManifest? manifest = _lastUpdateResult?.Manifest;
        if (manifest is not null) OpenUpdateLink(manifest.DownloadUrl);
    }

    private void ReleaseNotesButton_Click(object sender, RoutedEventArgs e)
    {
        UpdateManifest? manifest = _lastUpdateResult?.Manifest;
        if (manifest is not null) OpenUpdateLink(manifest.ReleaseNotesUrl);
    }

    /// <summary>
    /// True only for an absolute URI with the https scheme; an http address, a relative path or
    /// null gives false.
    /// </summary>
    private static bool IsSafeWebUrl(string? value) => Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps;

    private void OpenUpdateLink(string? value)
    {
        // Links are checked again at open time because the manifest values were only checked when
        // the buttons were enabled.
        if (!IsSafeWebUrl(value))
        {
            MessageBox.Show(this, "The update server did not provide a valid secure link.", "Update link", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Process.Start(new ProcessStartInfo(value!) { UseShellExecute = true });
    }

    /// <summary>
    /// Removes only the saved profile; any live mapping on that letter stays connected.
    /// </summary>
    private void RemoveSavedProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (SavedProfilesList.SelectedItem is not ConnectionProfile profile) return;
        _profileService.RemoveProfile(profile.DriveLetter, profile.RemotePath);
        RefreshSavedProfiles();
    }

    private void OpenProfileFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created first so Explorer is not pointed at a path that does not exist.
        _profileService.EnsureDataFolder();
        Process.Start(new ProcessStartInfo("explorer.exe", _profileService.DataFolder) { UseShellExecute = true });
    }

    private void ReconnectNowButton_Click(object sender, RoutedEventArgs e)
    {
        ReconnectSavedProfiles(showSummary: true);
    }

    private void RefreshLogButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshLogView();
    }

    private void OpenLogFolderButton_Click(object sender, RoutedEventArgs e)
    {
        _profileService.EnsureDataFolder();
        Process.Start(new ProcessStartInfo("explorer.exe", _profileService.DataFolder) { UseShellExecute = true });
    }

    private void ClearLogButton_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Clear the automation and connection log?", "Clear log",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // A fresh entry is written right after clearing, so the log records that it was cleared.
        _diagnostics.Clear();
        _diagnostics.Write("log", "Log cleared by the user.");
        RefreshLogView();
    }

    private void RefreshLogView()
    {
        if (LogTextBox is null) return;
        LogTextBox.Text = _diagnostics.Read();
        LogTextBox.ScrollToEnd();
        // Also shows the startup registration status and the log file path above the log text.
        StartupStatusText.Text = "Windows startup: " + StartupService.GetStatus() +
                                 "   •   Log file: " + _diagnostics.Path;
    }

    private void RefreshSavedProfiles()
    {
        SavedProfilesList.ItemsSource = _profileService.LoadProfiles();
    }

    /// <summary>
    /// Reads the chosen minutes from the combo box text; no selection or unparsable text gives 5.
    /// </summary>
    private int GetReconnectInterval()
    {
        return ReconnectIntervalBox.SelectedItem is ComboBoxItem item &&
               int.TryParse(item.Content?.ToString(), out int minutes)
            ? minutes
            : 5;
    }

    private void SelectReconnectInterval(int minutes)
    {
        // Items[1] is the "5" entry, matching the default in GetReconnectInterval; e.g. a stored 7
        // selects 5.
        ReconnectIntervalBox.SelectedItem = ReconnectIntervalBox.Items
            .Cast<ComboBoxItem>()
            .FirstOrDefault(i => i.Content?.ToString() == minutes.ToString()) ?? ReconnectIntervalBox.Items[1];
    }

    /// <summary>
    /// Stops the timer, then starts it only when periodic reconnect is on and Paid is verified.
    /// </summary>
    private void ConfigureReconnectTimer()
    {
        _reconnectTimer.Stop();
        if (_settings.PeriodicReconnectEnabled && IsPaidFeatureEnabled)
        {
            // The interval is clamped to 1 to 60 minutes; e.g. a stored 0 becomes 1 and 90 becomes
            // 60.
            _reconnectTimer.Interval = TimeSpan.FromMinutes(Math.Clamp(_settings.ReconnectIntervalMinutes, 1, 60));
            _reconnectTimer.Start();
        }
    }

    /// <summary>
    /// Paid features need both the Paid tier in settings and a currently valid licence; choosing
    /// Paid alone does not unlock them.
    /// </summary>
    private bool IsPaidFeatureEnabled =>
        _settings.LicenseTier.Equals("Paid", StringComparison.OrdinalIgnoreCase) &&
        _licenseService.IsPaidValid;

    /// <summary>
    /// Saves the tier immediately, except during load, and shows the key fields only for Paid.
    /// </summary>
    private void LicenseTierBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LicenseTierBox is null || PaidLicensePanel is null) return;
        bool paid = LicenseTierBox.SelectedItem is ComboBoxItem item &&
                    string.Equals(item.Tag?.ToString(), "Paid", StringComparison.OrdinalIgnoreCase);
        _settings.LicenseTier = paid ? "Paid" : "Free";
        if (!_loadingSettings) _profileService.SaveSettings(_settings);
        PaidLicensePanel.Visibility = paid ? Visibility.Visible : Visibility.Collapsed;
        RefreshLicenseView();
        ApplyLicenseGates();
    }

    /// <summary>
    /// Sends email and key for activation; the key box is cleared whatever the outcome, and the
    /// tier is set to Paid and saved only on success.
    /// </summary>
    private async void VerifyLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        LicenseStatusTitle.Text = "Verifying paid license…";
        string licenseKey = LicenseKeyBox.Password;
        bool ok = await _licenseService.ActivateAsync(LicenseEmailBox.Text, licenseKey);
        LicenseKeyBox.Clear();
        licenseKey = string.Empty;
        _diagnostics.Write("license_activation", _licenseService.Status);
        if (ok)
        {
            _settings.LicenseTier = "Paid";
            _profileService.SaveSettings(_settings);
        }
        RefreshLicenseView();
        ApplyLicenseGates();
        MessageBox.Show(this,
            _licenseService.Status,
            ok ? "License verified" : "License verification failed",
            MessageBoxButton.OK,
            ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Runs a manual check-in and re-applies the gates; the message box icon follows IsPaidValid.
    /// </summary>
    private async void CheckLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        await _licenseService.CheckInAsync();
        _diagnostics.Write("license_check", _licenseService.Status);
        RefreshLicenseView();
        ApplyLicenseGates();
        MessageBox.Show(this, _licenseService.Status, "License check", MessageBoxButton.OK,
            _licenseService.IsPaidValid ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Confirms before releasing the device slot; the saved tier stays Paid, so
    /// IsPaidFeatureEnabled follows the licence service's new state.
    /// </summary>
    private async void DeactivateLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
            "Deactivate this device and release its paid-license installation slot?",
            "Deactivate device", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await _licenseService.DeactivateAsync();
        _diagnostics.Write("license_deactivation", _licenseService.Status);
        RefreshLicenseView();
        ApplyLicenseGates();
    }

    private void RefreshLicenseView()
    {
        // Guards against calls made before the XAML elements exist.
        if (LicenseStatusTitle is null) return;
        bool paid = _settings.LicenseTier.Equals("Paid", StringComparison.OrdinalIgnoreCase);
        LicenseStatusTitle.Text = paid
            ? _licenseService.IsPaidValid ? "Paid license active" : "Paid license verification required"
            : "Free license selected";
        LicenseStatusText.Text = paid
            ? _licenseService.Status
            : "Manual mapping, editing, opening, disconnecting, CSV import and CSV export are available. Encrypted password saving and reconnect automation require Paid.";
        LicenseDetailsText.Text =
            $"Company: {_licenseService.Company}   •   Plan: {_licenseService.Plan}   •   Valid through: {_licenseService.Expires}\n" +
            $"Last verified: {_licenseService.LastVerified}   •   Installation: {_licenseService.InstallationId}\n" +
            $"Encrypted license file: {_licenseService.CachePath}";
    }

    /// <summary>
    /// Disables the Paid-only automation controls without changing their stored values and explains
    /// why in a tooltip, and starts or stops the reconnect timer to match the licence.
    /// </summary>
    private void ApplyLicenseGates()
    {
        bool paid = IsPaidFeatureEnabled;
        if (_paidAutomationNotice is not null)
            _paidAutomationNotice.Visibility = paid ? Visibility.Collapsed : Visibility.Visible;
        ReconnectOnLaunchCheck.IsEnabled = paid;
        PeriodicReconnectCheck.IsEnabled = paid;
        StartWithWindowsCheck.IsEnabled = paid;
        StartMinimizedCheck.IsEnabled = paid;
        ReconnectIntervalBox.IsEnabled = paid;
        string? paidMessage = paid
            ? null
            : "This option requires the Paid license type and a successfully verified ADMAP license. Open Settings → Licensing to activate it.";
        foreach (Control control in new Control[] { ReconnectOnLaunchCheck, PeriodicReconnectCheck, StartWithWindowsCheck, StartMinimizedCheck, ReconnectIntervalBox })
        {
            control.ToolTip = paidMessage;
            // Disabled WPF controls show no tooltip unless ShowOnDisabled is set.
            ToolTipService.SetShowOnDisabled(control, true);
        }
        ConfigureReconnectTimer();
    }

    /// <summary>
    /// Opens the link in the default browser and marks the event handled only when that succeeds; a
    /// failure goes to the status line.
    /// </summary>
    private void WebsiteLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
        catch (Exception ex)
        {
            SetStatus("Could not open the Galmenix website: " + ex.Message, false);
        }
    }

    /// <summary>
    /// Locks the mapping form while busy; the letter box stays disabled afterwards in remap mode
    /// because that letter is fixed.
    /// </summary>
    private void SetBusy(bool busy, string? text = null)
    {
        MapButton.IsEnabled = !busy;
        NetworkPathBox.IsEnabled = !busy;
        DriveLetterBox.IsEnabled = !busy && _remapDriveLetter is null;
        CurrentUserRadio.IsEnabled = !busy;
        SpecificUserRadio.IsEnabled = !busy;
        CredentialsPanel.IsEnabled = !busy;

        if (!string.IsNullOrWhiteSpace(text)) StatusText.Text = text;
    }

    /// <summary>
    /// Writes the same text to the form status and dashboard footer; true, false and null pick the
    /// success, danger and muted brushes.
    /// </summary>
    private void SetStatus(string text, bool? success = null)
    {
        StatusText.Text = text;
        DashboardDetailText.Text = text;
        StatusText.Foreground = success switch
        {
            true => (Brush)FindResource("SuccessBrush"),
            false => (Brush)FindResource("DangerBrush"),
            _ => (Brush)FindResource("MutedBrush")
        };
    }
}
