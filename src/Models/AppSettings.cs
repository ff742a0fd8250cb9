namespace DorviTia.Models;

/// <summary>
/// The preferences kept in settings.json; the defaults apply when the file does not exist yet.
/// </summary>
public sealed class AppSettings
{
    public string LicenseTier { get; set; } = "Free";
    public bool ReconnectOnLaunch { get; set; }
    public bool PeriodicReconnectEnabled { get; set; }
    public bool StartWithWindows { get; set; }
    public bool StartMinimized { get; set; }
    public bool OpenAfterMappingByDefault { get; set; }
    public int ReconnectIntervalMinutes { get; set; } = 5;
    public bool CheckForUpdatesOnLaunch { get; set; } = true;
    public bool AutomaticUpdateChecks { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public bool NotifyOnReconnectFailure { get; set; } = true;
    public int ReconnectRetryCount { get; set; } = 2;
    public int ReconnectRetryDelaySeconds { get; set; } = 5;
    public int OperationTimeoutSeconds { get; set; } = 30;
}
