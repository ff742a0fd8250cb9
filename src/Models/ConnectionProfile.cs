using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace DorviTia.Models;

/// <summary>
/// One saved drive connection, kept in connections.json and keyed by its drive letter.
/// </summary>
public sealed class ConnectionProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string DriveLetter { get; set; } = string.Empty;
    public string RemotePath { get; set; } = string.Empty;
    public string? Username { get; set; }
    public bool UseCurrentWindowsCredentials { get; set; }
    public bool ReconnectAtSignIn { get; set; }
    public bool AutoReconnect { get; set; }
    public string? EncryptedPassword { get; set; }
    public DateTimeOffset? LastConnectedAt { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    [JsonIgnore]
    [MemberNotNullWhen(true, nameof(EncryptedPassword))]
    public bool HasSavedCredential => !string.IsNullOrEmpty(EncryptedPassword);

    /// <summary>
    /// The identity a saved password is encrypted against; moving the profile to another letter,
    /// path or account changes it, so the password must then be encrypted again.
    /// </summary>
    [JsonIgnore]
    public string CredentialIdentity => $"{DriveLetter.ToUpperInvariant()}|{RemotePath.ToUpperInvariant()}|{Username}";
}
