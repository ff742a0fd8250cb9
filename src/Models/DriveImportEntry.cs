namespace DorviTia.Models;

/// <summary>
/// One row read from an imported CSV file; a letter conflict can move it to another letter.
/// </summary>
public sealed class DriveImportEntry
{
    public string DriveLetter { get; set; } = string.Empty;
    public string RemotePath { get; set; } = string.Empty;
    public bool ReconnectAtSignIn { get; set; }
    public bool IsSelected { get; set; }
    public string ReviewStatus { get; set; } = string.Empty;
}
