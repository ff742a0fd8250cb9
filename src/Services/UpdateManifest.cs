namespace DorviTia.Services;

/// <summary>
/// The release manifest that the update server publishes as JSON.
/// </summary>
public sealed class UpdateManifest
{
    public string LatestVersion { get; set; } = string.Empty;
    public string? MinimumSupportedVersion { get; set; }
    public string? ReleaseDate { get; set; }
    public string? DownloadUrl { get; set; }
    public string? ReleaseNotesUrl { get; set; }
    public string? Message { get; set; }
}
