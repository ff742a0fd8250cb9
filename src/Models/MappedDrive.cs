namespace DorviTia.Models;

/// <summary>
/// One row of the dashboard: a live network drive, or a saved profile with no live mapping.
/// </summary>
public sealed class MappedDrive
{
    public string DriveLetter { get; set; } = string.Empty;
    public string RemotePath { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool ReconnectAtSignIn { get; set; }
    public bool HasSavedCredential { get; set; }
    public DateTimeOffset? LastConnectedAt { get; set; }
}
