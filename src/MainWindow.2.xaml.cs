using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using DorviTia.Models;
using DorviTia.Services;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Threading;
using System.ComponentModel;
using System.Threading.Tasks;

namespace DorviTia;

public partial class MainWindow : Window
{
    private readonly DiagnosticsService _diagnostics;
    private readonly ConnectionEngine _connectionEngine;
    private readonly ApplicationLicenseService _licenseService;
    private readonly NetworkDriveService _driveService = new();
    private readonly ProfileService _profileService = new();
    private readonly EncryptedCredentialService _credentialService = new();
    private readonly DispatcherTimer _reconnectTimer = new();
    private readonly DispatcherTimer _licenseTimer = new() { Interval = TimeSpan.FromMinutes(10) };
    private TrayService? _tray;
    private AppSettings _settings = new();
    private bool _forceExit;
    private string? _remapDriveLetter;
    private Border? _paidAutomationNotice;

    public MainWindow()
    {
        InitializeComponent();
        ConfigureDashboardFooterLayout();
        AddLicensePurchaseLink();
        AddPaidAutomationNotice();
        _diagnostics = new DiagnosticsService(_profileService.DataFolder);
        _licenseService = new ApplicationLicenseService(_profileService.DataFolder);
        _connectionEngine = new ConnectionEngine(_driveService, _credentialService, _diagnostics);
        PopulateDriveLetters();
        RefreshMappedDrives();
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        // Periodic reconnects run without a summary dialog, so nothing pops up on every tick.
        _reconnectTimer.Tick += (_, _) => { _diagnostics.Write("automation", "Periodic connection check started."); ReconnectSavedProfiles(false); };
        _licenseTimer.Tick += async (_, _) =>
        {
            // The periodic check-in runs only when Paid is selected and an activation is already
            // stored. Afterwards the gates and the reconnect timer are re-applied, so a licence
            // that lapsed during the session switches the automation off.
            if (_settings.LicenseTier.Equals("Paid", StringComparison.OrdinalIgnoreCase) && _licenseService.HasStoredActivation)
            {
                await _licenseService.CheckInAsync();
                _diagnostics.Write("license_check", _licenseService.Status);
                RefreshLicenseView();
                ApplyLicenseGates();
                ConfigureReconnectTimer();
                RefreshLogView();
            }
        };
    }



    private void AddPaidAutomationNotice()
    {
        if (ReconnectOnLaunchCheck.Parent is not StackPanel parent) return;

        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.Children.Add(new TextBlock
        {
            Text = "Why are these options unavailable? Password saving and automatic reconnect are Paid features. Activate a valid ADMAP license under Settings → Licensing.",
            Foreground = Brushes.DarkOrange,
            FontSize = 10.5,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        });

        var openLicensing = new Button
        {
            Content = "Open Licensing",
            Style = (Style)FindResource("BaseButton"),
            Padding = new Thickness(10, 5, 10, 5)
        };
        openLicensing.Click += OpenLicensingButton_Click;
        Grid.SetColumn(openLicensing, 1);
        content.Children.Add(openLicensing);

        _paidAutomationNotice = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(255, 248, 232)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(232, 179, 73)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 14),
            Child = content
        };

        // Index 2 places the notice after the heading and the description, and before the first
        // automation checkbox. This depends on the order of children in the XAML StackPanel.
        parent.Children.Insert(2, _paidAutomationNotice);
    }

    private void OpenLicensingButton_Click(object sender, RoutedEventArgs e)
    {
        MainTabs.SelectedIndex = 1;
        SettingsTabs.SelectedItem = SettingsTabs.Items.Cast<TabItem>()
            .FirstOrDefault(x => string.Equals(x.Header?.ToString(), "Licensing", StringComparison.OrdinalIgnoreCase));
    }

    private void AddLicensePurchaseLink()
    {
        if (PaidLicensePanel.Parent is not StackPanel licensingContent) return;
        var purchasePanel = new TextBlock { FontSize = 11, Margin = new Thickness(0, 0, 0, 14), TextWrapping = TextWrapping.Wrap };
        purchasePanel.Inlines.Add(new Run("Get or manage an DorviTia license at "));
        var website = new Hyperlink(new Run("https://licensing.example/")) { NavigateUri = new Uri("https://licensing.example/") };
        website.Foreground = (Brush)FindResource("AccentBrush");
        website.RequestNavigate += WebsiteLink_RequestNavigate;
        purchasePanel.Inlines.Add(website);
        // The link is inserted just above PaidLicensePanel, so it stays visible while that panel
        // is collapsed for the Free tier.
        licensingContent.Children.Insert(licensingContent.Children.IndexOf(PaidLicensePanel), purchasePanel);
    }

    private void ConfigureDashboardFooterLayout()
    {
        if (DashboardDetailText.Parent is not Grid detailGrid) return;
        // Row 3 is the footer of the drive list grid. Its fixed 76px height leaves room for the
        // wrapped detail text above the right-aligned buttons.
        if (detailGrid.Parent is Grid footerGrid && footerGrid.RowDefinitions.Count > 3)
            footerGrid.RowDefinitions[3].Height = new GridLength(76);
        DashboardDetailText.FontSize = 10.5;
        DashboardDetailText.TextWrapping = TextWrapping.Wrap;
        DashboardDetailText.TextTrimming = TextTrimming.CharacterEllipsis;
        DashboardDetailText.VerticalAlignment = VerticalAlignment.Top;
        DashboardDetailText.Margin = new Thickness(0, 0, 0, 36);

        if (detailGrid.Children.OfType<StackPanel>().FirstOrDefault() is StackPanel buttons)
        {
            buttons.VerticalAlignment = VerticalAlignment.Bottom;
            buttons.Margin = new Thickness(0, 34, 0, 0);
        }
    }

    private void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void ExitFromTray()
    {
        // Setting the flag first lets MainWindow_Closing skip the hide-to-tray path while the
        // application shuts down.
        _forceExit = true;
        _licenseTimer.Stop();
        _licenseService.Dispose();
        _tray?.Dispose();
        Application.Current.Shutdown();
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Closing only hides the window when close-to-tray is on. ExitFromTray sets _forceExit so
        // that a real shutdown can still close it.
        if (!_forceExit && _settings.CloseToTray)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        _tray?.Dispose();
    }

    private List<string> GetAvailableDriveLetters(string? include = null)
    {
        // Drive letters D: through Z: are offered, since 'D' plus 23 letters ends at 'Z'. Letters
        // already in use are left out, except the one passed in as include, so an edited drive can
        // keep its own letter.
        var used = DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0])).ToHashSet();
        return Enumerable.Range('D', 23).Select(i => $"{(char)i}:")
            .Where(x => !used.Contains(x[0]) || x.Equals(include, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private async void AddConnectionButton_Click(object? sender, RoutedEventArgs e)
    {
        var editor = new ConnectionEditorWindow(GetAvailableDriveLetters()) { Owner = this };
        editor.SetPaidFeaturesEnabled(IsPaidFeatureEnabled);
        if (editor.ShowDialog() != true) return;
        await ConnectEditedProfileAsync(editor);
    }

    private async void EditSelectedButton_Click(object? sender, RoutedEventArgs e)
    {
        if (MappedDrivesList.SelectedItem is not MappedDrive selected) return;
        var existing = _profileService.LoadProfiles().FirstOrDefault(p => p.DriveLetter.Equals(selected.DriveLetter, StringComparison.OrdinalIgnoreCase));
        var profile = existing ?? new ConnectionProfile { DriveLetter = selected.DriveLetter, RemotePath = selected.RemotePath, UseCurrentWindowsCredentials = true, ReconnectAtSignIn = true };
        var editor = new ConnectionEditorWindow(GetAvailableDriveLetters(selected.DriveLetter), profile) { Owner = this };
        editor.SetPaidFeaturesEnabled(IsPaidFeatureEnabled);
        if (editor.ShowDialog() != true) return;
        await ConnectEditedProfileAsync(editor);
    }

    private async Task ConnectEditedProfileAsync(ConnectionEditorWindow editor)
    {
        var profile = editor.Profile;
        var password = editor.TakePassword();
        // When no password is typed for an alternate account, the saved encrypted password is
        // reused. If none is saved, the mapping is attempted with a null password.
        if (!profile.UseCurrentWindowsCredentials && string.IsNullOrEmpty(password) && profile.HasSavedCredential)
            password = _credentialService.Decrypt(profile.EncryptedPassword!, profile.CredentialIdentity);

        var result = await _connectionEngine.MapAsync(profile, password, editor.ReplaceExisting, TimeSpan.FromSeconds(_settings.OperationTimeoutSeconds));
        if (!result.Success)
        {
            // Error 1219 means Windows already holds a session to that server under different
            // credentials. After the user agrees, only that server's sessions are closed, and the
            // retry always replaces the existing mapping.
            if (result.WindowsErrorCode == 1219 && MessageBox.Show(this,
                    $"Windows has a hidden or visible session to the server for {profile.RemotePath} using another credential identity. This session may exist even when no drive letter is mapped.\n\nDisconnect sessions to only this server and retry?",
                    "Different credentials already in use", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                await Task.Run(() => _driveService.DisconnectActiveConnectionsToServer(profile.RemotePath));
                result = await _connectionEngine.MapAsync(profile, password, true, TimeSpan.FromSeconds(_settings.OperationTimeoutSeconds));
            }
        }
        if (!result.Success)
        {
            MessageBox.Show(this, result.Message, "Connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
            SetStatus(result.Message, false);
            return;
        }
        // The password is encrypted only after a successful mapping, so a wrong password is never
        // stored.
        if (!profile.UseCurrentWindowsCredentials && !string.IsNullOrEmpty(password) && editor.SaveCredential)
            profile.EncryptedPassword = _credentialService.Encrypt(password, profile.CredentialIdentity);
        profile.LastConnectedAt = DateTimeOffset.Now;
        profile.LastError = null;
        _profileService.UpsertProfile(profile);
        RefreshSavedProfiles();
        RefreshMappedDrives();
        PopulateDriveLetters();
        SetStatus($"{profile.DriveLetter} connected.", true);
        if (editor.OpenAfterConnecting) OpenDrive(profile.DriveLetter);
    }

    private async void ReconnectSelectedButton_Click(object? sender, RoutedEventArgs e)
    {
        if (MappedDrivesList.SelectedItem is not MappedDrive selected) return;
        EditSelectedButton.IsEnabled = false;
        ReconnectSelectedButton.IsEnabled = false;
        DashboardDetailText.Text = $"Reconnecting {selected.DriveLetter}...";
        // Profiles are matched by drive letter only. A letter that is mapped but has no profile
        // sends the user to the editor instead.
        var profile = _profileService.LoadProfiles()
            .FirstOrDefault(p => p.DriveLetter.Equals(selected.DriveLetter, StringComparison.OrdinalIgnoreCase));
        if (profile is null)
        {
            EditSelectedButton.IsEnabled = true;
            ReconnectSelectedButton.IsEnabled = true;
            MessageBox.Show(this,
                "This drive has no saved connection profile. Edit it first to confirm its connection details and credentials.",
                "Connection details required", MessageBoxButton.OK, MessageBoxImage.Information);
            EditSelectedButton_Click(sender, e);
            return;
        }
        string? password = null;
        try
        {
            // An alternate-account profile with no saved password cannot be reconnected
            // unattended, so the user is sent to edit it.
            if (!profile.UseCurrentWindowsCredentials && profile.HasSavedCredential)
                password = _credentialService.Decrypt(profile.EncryptedPassword!, profile.CredentialIdentity);
            else if (!profile.UseCurrentWindowsCredentials)
            {
                MessageBox.Show(this, "No encrypted password is saved for this connection. Edit the connection and enter its password before reconnecting.", "Password required", MessageBoxButton.OK, MessageBoxImage.Information);
                EditSelectedButton_Click(sender, e);
                return;
            }
            var result = await _connectionEngine.MapAsync(profile, password, true, TimeSpan.FromSeconds(_settings.OperationTimeoutSeconds));
            SetStatus(result.Success ? $"{selected.DriveLetter} reconnected successfully." : $"Reconnect failed: {result.Message}", result.Success);
            RefreshMappedDrives();
            MessageBox.Show(this, result.Success
                ? $"{selected.DriveLetter} is connected to {selected.RemotePath}."
                : result.Message,
                result.Success ? "Reconnect complete" : "Reconnect failed", MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            SetStatus($"Reconnect failed: {ex.Message}", false);
            MessageBox.Show(this, ex.Message, "Reconnect failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            password = null;
            // The buttons are re-enabled only if a drive is still selected, since
            // RefreshMappedDrives may have replaced the list.
            EditSelectedButton.IsEnabled = MappedDrivesList.SelectedItem is MappedDrive;
            ReconnectSelectedButton.IsEnabled = MappedDrivesList.SelectedItem is MappedDrive;
        }
    }

    private void PopulateDriveLetters(string? includeMappedLetter = null)
    {
        var used = DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0])).ToHashSet();
        // This is the same D:..Z: range as GetAvailableDriveLetters. The mapped letter is kept
        // even while it is in use, so a remap can target the letter it already holds.
        var letters = Enumerable.Range('D', 23)
            .Select(i => (char)i)
            .Where(letter => !used.Contains(letter) ||
                !string.IsNullOrWhiteSpace(includeMappedLetter) &&
                letter == char.ToUpperInvariant(includeMappedLetter[0]))
            .Select(letter => $"{letter}:")
            .ToList();
        DriveLetterBox.ItemsSource = letters;
        var mappedIfAvailable = string.IsNullOrWhiteSpace(includeMappedLetter)
            ? null : $"{char.ToUpperInvariant(includeMappedLetter[0])}:";
        // The selection prefers the letter being remapped, then S:, then the first free letter. If
        // every letter is taken the list is empty and the selection is null.
        DriveLetterBox.SelectedItem = mappedIfAvailable is not null && letters.Contains(mappedIfAvailable)
            ? mappedIfAvailable
            : (letters.Contains("S:") ? "S:" : letters.FirstOrDefault());
    }

    private void AuthModeChanged(object sender, RoutedEventArgs e)
    {
        if (CredentialsPanel is null || SpecificUserRadio is null) return;
        CredentialsPanel.Visibility = SpecificUserRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (SpecificUserRadio.IsChecked != true) PasswordBox?.Clear();
    }

    private void MapButton_Click(object sender, RoutedEventArgs e)
    {
        var usedAlternateCredential = false;
        try
        {
            SetBusy(true, "Mapping drive...");
            // When a remap is in progress, its letter wins over the combo box, which is disabled
            // during a remap.
            var drive = _remapDriveLetter ?? DriveLetterBox.SelectedItem?.ToString()
                ?? throw new InvalidOperationException("Select a drive letter.");
            var path = NetworkPathBox.Text;
            string? username = null, password = null;
            if (SpecificUserRadio.IsChecked == true)
            {
                usedAlternateCredential = true;
                username = UsernameBox.Text.Trim();
                password = PasswordBox.Password;
                if (string.IsNullOrWhiteSpace(username)) throw new InvalidOperationException("Enter the username for the alternate account.");
                if (string.IsNullOrEmpty(password)) throw new InvalidOperationException("Enter the password for the alternate account.");
            }

            try
            {
                _driveService.MapDrive(drive, path, PersistentCheck.IsChecked == true, ReplaceCheck.IsChecked == true, username, password);
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1219 && _remapDriveLetter is not null)
            {
                if (MessageBox.Show(this,
                    "Windows still has an active connection to this server using a different credential identity. This can happen when changing between domain forms such as DOMAIN and DOMAIN.LOCAL.\n\nGalmenix Drive Mapper can close active sessions to this server and retry using exactly the credentials you entered. Persistent reconnect profiles for other drive letters will be kept.\n\nDisconnect those sessions and retry?",
                    "Different credentials already in use", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    throw;
                }

                _driveService.DisconnectActiveConnectionsToServer(path);
                _driveService.MapDrive(drive, path, PersistentCheck.IsChecked == true, true, username, password);
            }
            SetStatus($"{drive} mapped successfully.", true);
            SaveConnectionProfile(drive, path, username, password);
            _remapDriveLetter = null;
            MappedDrivesList.SelectedItem = null;
            MapButton.Content = "Map drive";
            SaveCredentialCheck.IsChecked = false;
            PopulateDriveLetters();
            RefreshMappedDrives();
            if (OpenAfterCheck.IsChecked == true) OpenDrive(drive);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, false);
            MessageBox.Show(this, ex.Message, "Drive mapping failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The typed password is cleared whether the mapping succeeded or failed.
            if (usedAlternateCredential) PasswordBox.Clear();
            SetBusy(false);
        }
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        _remapDriveLetter = null;
        RefreshMappedDrives();
        PopulateDriveLetters();
        DriveLetterBox.IsEnabled = true;
        MapButton.Content = "Map drive";
        SetStatus("Drive list refreshed.");
    }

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
            if (dialog.ShowDialog(this) != true) return;

            DriveCsvService.Export(dialog.FileName, drives);
            SetStatus($"Exported {drives.Count} mapped drive(s).", true);
            MessageBox.Show(this, "The mapped-drive list was exported successfully. Credentials were not included.", "Export complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, false);
            MessageBox.Show(this, ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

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

            var imports = DriveCsvService.Import(dialog.FileName);
            // Rows are sorted into Ready, Already mapped (same letter and same path) or Letter
            // conflict (same letter, different path) before the options dialog opens.
            var existing = _driveService.GetMappedDrives().ToDictionary(d => d.DriveLetter, StringComparer.OrdinalIgnoreCase);
            foreach (var item in imports)
            {
                item.ReviewStatus = existing.TryGetValue(item.DriveLetter, out var current)
                    ? current.RemotePath.Equals(item.RemotePath, StringComparison.OrdinalIgnoreCase) ? "Already mapped" : "Letter conflict"
                    : "Ready";
            }

            var options = new ImportOptionsWindow(imports) { Owner = this };
            options.SetPaidFeaturesEnabled(IsPaidFeatureEnabled);
            if (options.ShowDialog() != true) return;

            var selectedEntries = imports.Where(x => x.IsSelected).ToList();
            if (selectedEntries.Count == 0)
            {
                SetStatus("Import cancelled: no rows selected.");
                return;
            }

            var commonUsername = options.CredentialMode == ImportCredentialMode.OneAccountForAll ? options.Username : null;
            var commonPassword = options.CredentialMode == ImportCredentialMode.OneAccountForAll ? options.TakePassword() : null;
            var imported = 0;
            var failures = new List<string>();

            try
            {
                foreach (var entry in selectedEntries)
                {
                    SetStatus($"Importing {entry.DriveLetter} from {entry.RemotePath}...");
                    string? username = commonUsername;
                    string? password = commonPassword;

                    if (options.CredentialMode == ImportCredentialMode.PerDrive)
                    {
                        var prompt = new CredentialPromptWindow(entry) { Owner = this };
                        if (prompt.ShowDialog() != true)
                        {
                            failures.Add($"{entry.DriveLetter}: import cancelled before this drive.");
                            // Cancelling one per-drive prompt stops the rest of the import. Drives
                            // imported before it stay mapped.
                            break;
                        }
                        username = prompt.Username;
                        password = prompt.TakePassword();
                    }
                    else if (options.CredentialMode == ImportCredentialMode.CurrentWindowsForAll)
                    {
                        username = null;
                        password = null;
                    }

                    try
                    {
                        await MapImportedDriveAsync(entry, options.ReplaceExisting, username, password);
                        SaveImportedProfile(entry, username, password, options.SaveImportedCredentials);
                        imported++;
                    }
                    catch (Exception importEx)
                    {
                        failures.Add($"{entry.DriveLetter}: {importEx.Message}");
                    }
                    finally
                    {
                        if (options.CredentialMode == ImportCredentialMode.PerDrive)
                            password = null;
                    }
                }
            }
            finally
            {
                commonPassword = null;
            }

            RefreshMappedDrives();
            PopulateDriveLetters();

            var summary = $"Imported {imported} of {selectedEntries.Count} selected drive mapping(s).";
            if (failures.Count > 0) summary += "\n\n" + string.Join("\n", failures);
            SetStatus(summary.Split('\n')[0], failures.Count == 0);
            MessageBox.Show(this, summary, failures.Count == 0 ? "Import complete" : "Import completed with issues",
                MessageBoxButton.OK, failures.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, false);
            MessageBox.Show(this, ex.Message, "Import failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task MapImportedDriveAsync(DriveImportEntry entry, bool replaceExisting, string? username, string? password)
    {
        // Sessions to the server are closed up front only when replacing with an alternate account
        // and no drive on that server is mapped yet. This avoids error 1219 without cutting off
        // other mapped drives.
        var shouldCloseActiveSessionsFirst = replaceExisting &&
                                             !string.IsNullOrWhiteSpace(username) &&
                                             !await Task.Run(() => _driveService.HasMappedDriveOnServer(entry.RemotePath));

        if (shouldCloseActiveSessionsFirst)
            await Task.Run(() => _driveService.DisconnectActiveConnectionsToServer(entry.RemotePath));

        try
        {
            // Reconnect-at-sign-in is honoured only with a valid Paid licence. The same gate
            // applies to the saved profile.
            await Task.Run(() =>
                _driveService.MapDrive(entry.DriveLetter, entry.RemotePath,
                    entry.ReconnectAtSignIn && IsPaidFeatureEnabled, replaceExisting, username, password));
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1219)
        {
            if (MessageBox.Show(this,
                    $"Windows has another active connection to the server for {entry.RemotePath} using a different credential identity.\n\nDisconnect active sessions to that server and retry this drive? Persistent profiles for other letters will be kept.",
                    "Different credentials already in use", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                throw;
            }

            await Task.Run(() => _driveService.DisconnectActiveConnectionsToServer(entry.RemotePath));
            await Task.Run(() =>
                _driveService.MapDrive(entry.DriveLetter, entry.RemotePath,
                    entry.ReconnectAtSignIn && IsPaidFeatureEnabled, true, username, password));
        }
    }

    private void SaveImportedProfile(DriveImportEntry entry, string? username, string? password, bool saveAlternateCredential)
    {
        var useCurrent = string.IsNullOrWhiteSpace(username);
        var profile = new ConnectionProfile
        {
            DriveLetter = entry.DriveLetter,
            RemotePath = entry.RemotePath,
            Username = username,
            UseCurrentWindowsCredentials = useCurrent,
            ReconnectAtSignIn = entry.ReconnectAtSignIn && IsPaidFeatureEnabled,
            AutoReconnect = IsPaidFeatureEnabled && (useCurrent || saveAlternateCredential)
        };

        // HasSavedCredential is false on a brand-new profile, so the else branch is the one that
        // stores the password when saving was requested.
        if (profile.HasSavedCredential && password is not null)
            profile.EncryptedPassword = _credentialService.Encrypt(password, profile.CredentialIdentity);
        else if (!useCurrent && saveAlternateCredential && password is not null)
            profile.EncryptedPassword = _credentialService.Encrypt(password, profile.CredentialIdentity);

        _profileService.UpsertProfile(profile);
        RefreshSavedProfiles();
    }

    private void OpenSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        if (MappedDrivesList.SelectedItem is not MappedDrive drive) { SetStatus("Select a mapped drive first.", false); return; }
        OpenDrive(drive.DriveLetter);
    }

    private void DisconnectSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        if (MappedDrivesList.SelectedItem is not MappedDrive drive) { SetStatus("Select a mapped drive first.", false); return; }
        if (MessageBox.Show(this, $"Disconnect {drive.DriveLetter} from {drive.RemotePath}?",
            "Disconnect network drive", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // The profile is removed before disconnecting. If the disconnect fails, the drive stays
        // mapped but is no longer reconnected automatically.
        _profileService.RemoveProfile(drive.DriveLetter, drive.RemotePath);
        RefreshSavedProfiles();
        try
        {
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
            RefreshMappedDrives();
            PopulateDriveLetters();
        }
    }

    private void RefreshMappedDrives()
    {
        try
        {
            var saved = _profileService.LoadProfiles();
            var drives = _driveService.GetMappedDrives();
            foreach (var drive in drives)
            {
                var profile = saved.FirstOrDefault(p => p.DriveLetter.Equals(drive.DriveLetter, StringComparison.OrdinalIgnoreCase));
                drive.HasSavedCredential = profile?.HasSavedCredential ?? false;
                drive.LastConnectedAt = profile?.LastConnectedAt;
            }
            MappedDrivesList.ItemsSource = drives;
            EmptyStatePanel.Visibility = drives.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            SetStatus("Could not enumerate mapped drives: " + ex.Message, false);
        }
    }

    private void MappedDrivesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = MappedDrivesList.SelectedItem as MappedDrive;
        var hasSelection = selected is not null;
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
            var profile = _profileService.LoadProfiles().FirstOrDefault(p => p.DriveLetter.Equals(selected.DriveLetter, StringComparison.OrdinalIgnoreCase));
            SaveCredentialCheck.IsChecked = profile?.HasSavedCredential == true;
            MapButton.Content = "Remap drive";
            SetStatus($"Edit the path or credentials, then remap {selected.DriveLetter}.");
        }
    }

    private void NewMappingButton_Click(object? sender, RoutedEventArgs e) => ResetMappingForm();

    private void ResetMappingForm(bool focusNetworkPath = true)
    {
        _remapDriveLetter = null;
        MappedDrivesList.SelectedItem = null;
        NetworkPathBox.Clear();
        UsernameBox.Clear();
        PasswordBox.Clear();
        CurrentUserRadio.IsChecked = true;
        OpenAfterCheck.IsChecked = _settings.OpenAfterMappingByDefault;
        ReplaceCheck.IsChecked = true;
        SaveCredentialCheck.IsChecked = false;
        PopulateDriveLetters();
        DriveLetterBox.IsEnabled = true;
        MapButton.Content = "Map drive";
        SetStatus("Ready for a new mapping.");
        if (focusNetworkPath) NetworkPathBox.Focus();
    }

    /// <summary>
    /// A click outside the list rows, the mapping form and the Open/Disconnect buttons leaves remap
    /// mode and resets the form.
    /// </summary>
    private void WindowContent_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (MappingCard.Visibility != Visibility.Visible || MappedDrivesList.SelectedItem is not MappedDrive) return;
        if (e.OriginalSource is not DependencyObject source) return;
        var clickedRow = ItemsControl.ContainerFromElement(MappedDrivesList, source) is ListViewItem;
        var insideForm = IsDescendantOf(source, MappingCard);
        var clickedExistingAction = IsDescendantOf(source, OpenSelectedButton) || IsDescendantOf(source, DisconnectSelectedButton);
        if (!clickedRow && !insideForm && !clickedExistingAction)
            ResetMappingForm(false);
    }

    private static bool IsDescendantOf(DependencyObject element, DependencyObject ancestor)
    {
        for (DependencyObject? current = element; current is not null; current = GetParent(current))
            if (ReferenceEquals(current, ancestor)) return true;
        return false;
    }

    private static void OpenDrive(string driveLetter)
    {
        Process.Start(new ProcessStartInfo("explorer.exe", driveLetter + "\\") { UseShellExecute = true });
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        _settings = _profileService.LoadSettings();
        LicenseTierBox.SelectedIndex = _settings.LicenseTier.Equals("Paid", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        if (_settings.LicenseTier.Equals("Paid", StringComparison.OrdinalIgnoreCase))
        {
            await _licenseService.InitializeAsync();
            _diagnostics.Write("license_check", _licenseService.Status);
        }
        RefreshLicenseView();
        ApplyLicenseGates();
        _licenseTimer.Start();
        var args = Environment.GetCommandLineArgs();
        _diagnostics.Write("app_started", args.Any(a => a.Equals("--startup", StringComparison.OrdinalIgnoreCase))
            ? "Started automatically after Windows sign-in." : "Started interactively.");

        // The tray reconnect callback is marshalled to the UI thread because it touches controls.
        _tray ??= new TrayService(() => ShowFromTray(), () => Dispatcher.Invoke(() => ReconnectSavedProfiles(true)), ExitFromTray);
        ReconnectOnLaunchCheck.IsChecked = _settings.ReconnectOnLaunch;
        PeriodicReconnectCheck.IsChecked = _settings.PeriodicReconnectEnabled;
        StartWithWindowsCheck.IsChecked = _settings.StartWithWindows;
        StartMinimizedCheck.IsChecked = _settings.StartMinimized;
        OpenAfterDefaultCheck.IsChecked = _settings.OpenAfterMappingByDefault;
        OpenAfterCheck.IsChecked = _settings.OpenAfterMappingByDefault;
        SaveCredentialCheck.IsChecked = false;
        SelectReconnectInterval(_settings.ReconnectIntervalMinutes);
        RefreshSavedProfiles();
        ConfigureReconnectTimer();
        RefreshLogView();
        // The --startup argument forces a reconnect pass even when reconnect on launch is off.
        // ReconnectSavedProfiles still requires Paid.
        if (_settings.ReconnectOnLaunch || args.Any(a => a.Equals("--startup", StringComparison.OrdinalIgnoreCase)))
        {
            _diagnostics.Write("automation", "Launch/sign-in connection check started.");
            ReconnectSavedProfiles(false);
        }
        if (args.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase)))
            WindowState = WindowState.Minimized;
    }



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
        // The password is stored only with Paid, an alternate account and the save box ticked.
        // Otherwise the profile has no saved credential.
        if (IsPaidFeatureEnabled && !profile.UseCurrentWindowsCredentials && SaveCredentialCheck.IsChecked == true && password is not null)
            profile.EncryptedPassword = _credentialService.Encrypt(password, profile.CredentialIdentity);
        _profileService.UpsertProfile(profile);
        RefreshSavedProfiles();
    }

    private void ReconnectSavedProfiles(bool showSummary)
    {
        if (!IsPaidFeatureEnabled)
        {
            _diagnostics.Write("automation_skipped", "Reconnect automation was skipped because a verified Paid license is required.");
            RefreshLogView();
            SetStatus("Reconnect automation was skipped because a verified Paid license is required.", false);
            if (showSummary)
                MessageBox.Show(this, "Reconnect automation was skipped because a verified Paid license is required.", "Paid license required", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var current = _driveService.GetMappedDrives();
        // Only drives reporting "Connected" are skipped. Profiles whose letter is mapped but
        // disconnected are mapped again with replace set to true.
        var connected = current.Where(d => d.Status == "Connected").Select(d => d.DriveLetter).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var profiles = _profileService.LoadProfiles().Where(p => p.AutoReconnect).ToList();
        var skipped = profiles.Count(p => connected.Contains(p.DriveLetter));
        var restored = 0;
        var failed = 0;

        foreach (var profile in profiles.Where(p => !connected.Contains(p.DriveLetter)))
        {
            string? username = null;
            string? password = null;
            try
            {
                if (!profile.UseCurrentWindowsCredentials)
                {
                    // An alternate-account profile without a stored password is counted as failed
                    // and is not attempted.
                    if (!profile.HasSavedCredential)
                    {
                        failed++;
                        continue;
                    }
                    username = profile.Username;
                    password = _credentialService.Decrypt(profile.EncryptedPassword!, profile.CredentialIdentity);
                }
                _driveService.MapDrive(profile.DriveLetter, profile.RemotePath, profile.ReconnectAtSignIn, true, username, password);
                restored++;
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

        if (restored > 0) { RefreshMappedDrives(); PopulateDriveLetters(); }
        _diagnostics.Write("automation_complete", $"Checked={profiles.Count}; already connected={skipped}; restored={restored}; failed={failed}.");
        RefreshLogView();
        if (showSummary)
        {
            var summary = $"Saved connections checked: {profiles.Count}\nAlready connected: {skipped}\nReconnected: {restored}\nFailed or missing credentials: {failed}";
            SetStatus($"Connection check complete: {restored} restored, {failed} failed.", failed == 0);
            MessageBox.Show(this, summary, "Connection check complete", MessageBoxButton.OK, failed == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
    }

    private void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var requestedTier = (LicenseTierBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Free";
        _settings = new AppSettings
        {
            LicenseTier = requestedTier,
            ReconnectOnLaunch = ReconnectOnLaunchCheck.IsChecked == true,
            PeriodicReconnectEnabled = PeriodicReconnectCheck.IsChecked == true,
            StartWithWindows = StartWithWindowsCheck.IsChecked == true,
            StartMinimized = StartMinimizedCheck.IsChecked == true,
            OpenAfterMappingByDefault = OpenAfterDefaultCheck.IsChecked == true,
            ReconnectIntervalMinutes = GetReconnectInterval()
        };
        // Without a verified Paid licence, both automation settings are forced off, both in the
        // file and on the checkboxes. The startup options are saved as they are.
        if (!IsPaidFeatureEnabled)
        {
            _settings.ReconnectOnLaunch = false;
            _settings.PeriodicReconnectEnabled = false;
            ReconnectOnLaunchCheck.IsChecked = false;
            PeriodicReconnectCheck.IsChecked = false;
        }
        _profileService.SaveSettings(_settings);
        StartupService.SetEnabled(_settings.StartWithWindows, _settings.StartMinimized);
        _diagnostics.Write("startup_registration", StartupService.GetStatus());
        ConfigureReconnectTimer();
        SetStatus("Settings saved.", true);
    }

    private void RemoveSavedProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (SavedProfilesList.SelectedItem is not ConnectionProfile profile) return;
        _profileService.RemoveProfile(profile.DriveLetter, profile.RemotePath);
        RefreshSavedProfiles();
    }

    private void OpenProfileFolderButton_Click(object sender, RoutedEventArgs e)
    {
        _profileService.EnsureDataFolder();
        Process.Start(new ProcessStartInfo("explorer.exe", _profileService.DataFolder) { UseShellExecute = true });
    }

    private void ReconnectNowButton_Click(object sender, RoutedEventArgs e) => ReconnectSavedProfiles(true);

    private void RefreshLogButton_Click(object sender, RoutedEventArgs e) => RefreshLogView();

    private void OpenLogFolderButton_Click(object sender, RoutedEventArgs e)
    {
        _profileService.EnsureDataFolder();
        Process.Start(new ProcessStartInfo("explorer.exe", _profileService.DataFolder) { UseShellExecute = true });
    }

    private void ClearLogButton_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Clear the automation and connection log?", "Clear log", MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _diagnostics.Clear();
        _diagnostics.Write("log", "Log cleared by the user.");
        RefreshLogView();
    }

    private void RefreshLogView()
    {
        if (LogTextBox is null) return;
        LogTextBox.Text = _diagnostics.Read();
        LogTextBox.ScrollToEnd();
        StartupStatusText.Text = $"Windows startup: {StartupService.GetStatus()}   •   Log file: {_diagnostics.Path}";
    }

    private void RefreshSavedProfiles()
    {
        SavedProfilesList.ItemsSource = _profileService.LoadProfiles();
    }

    private int GetReconnectInterval()
    {
        if (ReconnectIntervalBox.SelectedItem is ComboBoxItem item && int.TryParse(item.Content?.ToString(), out var value))
            return value;
        // The fallback is 5 minutes, which matches the second combo box item chosen in
        // SelectReconnectInterval.
        return 5;
    }

    private void SelectReconnectInterval(int minutes)
    {
        ReconnectIntervalBox.SelectedItem = ReconnectIntervalBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => i.Content?.ToString() == minutes.ToString()) ?? ReconnectIntervalBox.Items[1];
    }

    private void ConfigureReconnectTimer()
    {
        _reconnectTimer.Stop();
        if (_settings.PeriodicReconnectEnabled && IsPaidFeatureEnabled)
        {
            // The interval is clamped to 1..60 minutes, so an out-of-range value in the settings
            // file cannot stop or flood the timer.
            _reconnectTimer.Interval = TimeSpan.FromMinutes(Math.Clamp(_settings.ReconnectIntervalMinutes, 1, 60));
            _reconnectTimer.Start();
        }
    }

    /// <summary>
    /// Both are required: the Paid tier selected in settings and a licence service that reports the
    /// licence valid. Selecting Paid alone does not unlock anything.
    /// </summary>
    private bool IsPaidFeatureEnabled =>
        _settings.LicenseTier.Equals("Paid", StringComparison.OrdinalIgnoreCase) && _licenseService.IsPaidValid;

    private void LicenseTierBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LicenseTierBox is null || PaidLicensePanel is null) return;
        var paid = LicenseTierBox.SelectedItem is ComboBoxItem item &&
                   string.Equals(item.Tag?.ToString(), "Paid", StringComparison.OrdinalIgnoreCase);
        // Changing the tier in the combo box takes effect on the gates right away, but it is
        // written to disk only by Save settings.
        _settings.LicenseTier = paid ? "Paid" : "Free";
        PaidLicensePanel.Visibility = paid ? Visibility.Visible : Visibility.Collapsed;
        RefreshLicenseView();
        ApplyLicenseGates();
    }

    private async void VerifyLicenseButton_Click(object? sender, RoutedEventArgs e)
    {
        LicenseStatusTitle.Text = "Verifying paid license…";
        var key = LicenseKeyBox.Password;
        var verified = await _licenseService.ActivateAsync(LicenseEmailBox.Text, key);
        LicenseKeyBox.Clear();
        key = string.Empty;
        _diagnostics.Write("license_activation", _licenseService.Status);
        RefreshLicenseView();
        ApplyLicenseGates();
        MessageBox.Show(this, _licenseService.Status, verified ? "License verified" : "License verification failed", MessageBoxButton.OK,
            verified ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private async void CheckLicenseButton_Click(object? sender, RoutedEventArgs e)
    {
        await _licenseService.CheckInAsync();
        _diagnostics.Write("license_check", _licenseService.Status);
        RefreshLicenseView();
        ApplyLicenseGates();
        MessageBox.Show(this, _licenseService.Status, "License check", MessageBoxButton.OK,
            _licenseService.IsPaidValid ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private async void DeactivateLicenseButton_Click(object? sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Deactivate this device and release its paid-license installation slot?",
                "Deactivate device", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await _licenseService.DeactivateAsync();
        _diagnostics.Write("license_deactivation", _licenseService.Status);
        RefreshLicenseView();
        ApplyLicenseGates();
    }

    private void RefreshLicenseView()
    {
        if (LicenseStatusTitle is null) return;
        var paidSelected = _settings.LicenseTier.Equals("Paid", StringComparison.OrdinalIgnoreCase);
        LicenseStatusTitle.Text = paidSelected ? (_licenseService.IsPaidValid ? "Paid license active" : "Paid license verification required") : "Free license selected";
        LicenseStatusText.Text = paidSelected ? _licenseService.Status :
            "Manual mapping, editing, opening, disconnecting, CSV import and CSV export are available. Encrypted password saving and reconnect automation require Paid.";
        LicenseDetailsText.Text =
            $"Company: {_licenseService.Company}   •   Plan: {_licenseService.Plan}   •   Valid through: {_licenseService.Expires}\nLast verified: {_licenseService.LastVerified}   •   Installation: {_licenseService.InstallationId}";
    }

    private void ApplyLicenseGates()
    {
        var paidReady = IsPaidFeatureEnabled;
        if (_paidAutomationNotice is not null)
            _paidAutomationNotice.Visibility = paidReady ? Visibility.Collapsed : Visibility.Visible;
        ReconnectOnLaunchCheck.IsEnabled = paidReady;
        PeriodicReconnectCheck.IsEnabled = paidReady;
        StartWithWindowsCheck.IsEnabled = paidReady;
        StartMinimizedCheck.IsEnabled = paidReady;
        ReconnectIntervalBox.IsEnabled = paidReady;
        var tooltip = paidReady ? null : "This option requires the Paid license type and a successfully verified ADMAP license. Open Settings → Licensing to activate it.";
        foreach (var control in new Control[] { ReconnectOnLaunchCheck, PeriodicReconnectCheck, StartWithWindowsCheck, StartMinimizedCheck, ReconnectIntervalBox })
        {
            control.ToolTip = tooltip;
            ToolTipService.SetShowOnDisabled(control, true);
        }
    }

    private void WebsiteLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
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

    private void SetBusy(bool busy, string? text = null)
    {
        MapButton.IsEnabled = !busy;
        NetworkPathBox.IsEnabled = !busy;
        // During a remap the letter box stays disabled even when not busy, because the letter is
        // fixed to the selected drive.
        DriveLetterBox.IsEnabled = !busy && _remapDriveLetter is null;
        CurrentUserRadio.IsEnabled = !busy;
        SpecificUserRadio.IsEnabled = !busy;
        CredentialsPanel.IsEnabled = !busy;
        if (!string.IsNullOrWhiteSpace(text)) StatusText.Text = text;
    }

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
