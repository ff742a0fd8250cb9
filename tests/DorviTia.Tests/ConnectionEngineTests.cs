using DorviTia.Models;
using DorviTia.Services;

namespace DorviTia.Tests;

public class ConnectionEngineTests
{
    private readonly DiagnosticsService _log = new(Directory.CreateTempSubdirectory("dorvitia-").FullName);

    [Theory]
    [InlineData("SS", @"\\srv\share", "Select a valid drive letter.")]
    [InlineData("S:", @"C:\share", "UNC path")]
    [InlineData("S:", @"\\srv", "server and share")]
    public async Task InvalidProfileGivesAFailureResultAndALogLine(string letter, string path, string expected)
    {
        var engine = new ConnectionEngine(new NetworkDriveService(), new EncryptedCredentialService(), _log);
        var profile = new ConnectionProfile { DriveLetter = letter, RemotePath = path, UseCurrentWindowsCredentials = true };

        ConnectionOperationResult result = await engine.MapAsync(profile, null, replaceExisting: false, TimeSpan.FromSeconds(30));

        Assert.False(result.Success);
        Assert.Null(result.WindowsErrorCode);
        Assert.Contains(expected, result.Message);
        Assert.Contains("connect_failed", _log.Read());
        Assert.Contains(expected, _log.Read());
    }
}
