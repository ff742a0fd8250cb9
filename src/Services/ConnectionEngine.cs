using DorviTia.Models;
using System.ComponentModel;

namespace DorviTia.Services;

/// <summary>
/// Maps a saved profile on a worker thread within a time limit and reports the outcome as a
/// result instead of an exception, logging each attempt.
/// </summary>
public sealed class ConnectionEngine
{
    private readonly NetworkDriveService _driveService;
    private readonly EncryptedCredentialService _credentialService;
    private readonly DiagnosticsService _diagnostics;

    public ConnectionEngine(NetworkDriveService driveService, EncryptedCredentialService credentialService, DiagnosticsService diagnostics)
    {
        _driveService = driveService;
        _credentialService = credentialService;
        _diagnostics = diagnostics;
    }

    public async Task<ConnectionOperationResult> MapAsync(ConnectionProfile profile, string? password, bool replaceExisting, TimeSpan timeout)
    {
        string target = $"{profile.DriveLetter} {profile.RemotePath}";
        ConnectionOperationResult result;
        try
        {
            // The current Windows account signs in with its own credentials, so neither a username
            // nor a password is passed for it.
            string? username = profile.UseCurrentWindowsCredentials ? null : profile.Username;
            if (profile.UseCurrentWindowsCredentials)
            {
                password = null;
            }
            else if (string.IsNullOrEmpty(password) && profile.HasSavedCredential)
            {
                password = _credentialService.Decrypt(profile.EncryptedPassword, profile.CredentialIdentity);
            }

            Task mapping = Task.Run(() => _driveService.MapDrive(profile.DriveLetter, profile.RemotePath, profile.ReconnectAtSignIn, replaceExisting, username, password));
            if (await Task.WhenAny(mapping, Task.Delay(timeout)) != mapping)
            {
                result = new(false, $"Connecting {profile.DriveLetter} to {profile.RemotePath} timed out after {timeout.TotalSeconds:0} seconds.");
            }
            else
            {
                await mapping;
                result = new(true, $"{profile.DriveLetter} connected to {profile.RemotePath}.");
            }
        }
        catch (Win32Exception ex)
        {
            result = new(false, ex.Message, ex.NativeErrorCode);
        }
        catch (Exception ex)
        {
            result = new(false, ex.Message);
        }

        _diagnostics.Write(result.Success ? "connect_success" : "connect_failed",
            result.WindowsErrorCode is int code ? $"{target} (error {code}): {result.Message}" : $"{target}: {result.Message}");
        return result;
    }
}
