namespace DorviTia.Services;

/// <summary>
/// One update check: either a manifest compared with the running version, or an Error sentence.
/// </summary>
public sealed class UpdateCheckResult
{
    public required Version CurrentVersion { get; init; }
    public UpdateManifest? Manifest { get; init; }
    public string? Error { get; init; }
    public bool UpdateAvailable { get; init; }
    public bool MustUpdate { get; init; }
}
