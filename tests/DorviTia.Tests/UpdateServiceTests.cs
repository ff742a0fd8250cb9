using DorviTia.Services;
using DorviTia.Stubs;

namespace DorviTia.Tests;

public class UpdateServiceTests
{
    /// <summary>
    /// This is the version of the assembly holding UpdateService, which is the version the service
    /// compares the manifest against.
    /// </summary>
    private static readonly Version Current = typeof(UpdateService).Assembly.GetName().Version!;
    private readonly string _manifest = Path.Combine(Directory.CreateTempSubdirectory("dorvitia-").FullName, "manifest.json");

    private async Task<UpdateCheckResult> CheckAgainstStandIn(string? json)
    {
        // With null no file is written, so the server has nothing to serve, which yields the 404
        // case.
        if (json is not null) File.WriteAllText(_manifest, json);
        using var server = new UpdateServerStandIn(_manifest);
        return await new UpdateService(server.Url + "manifest.json").CheckAsync();
    }

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON and fills only the {{ }} holes; only
    /// the latest and minimum versions vary.
    /// </summary>
    private static string Manifest(string latest, string minimum) =>
        $$"""{"latestVersion":"{{latest}}","minimumSupportedVersion":"{{minimum}}","releaseDate":"2026-12-01","downloadUrl":"https://downloads.galmenix.example/setup.exe","releaseNotesUrl":"https://www.galmenix.example/notes","message":"Faster reconnects."}""";

    [Fact]
    public async Task NewerReleaseIsAnUpdateThatIsNotRequired()
    {
        // For a running 1.4, latest is 1.5 and minimum is 1.4, so an update exists but the minimum
        // is not above the running version.
        UpdateCheckResult result = await CheckAgainstStandIn(Manifest($"{Current.Major}.{Current.Minor + 1}", $"{Current.Major}.{Current.Minor}"));

        Assert.Null(result.Error);
        Assert.True(result.UpdateAvailable);
        Assert.False(result.MustUpdate);
        Assert.Equal("Faster reconnects.", result.Manifest!.Message);
        Assert.Equal("https://downloads.galmenix.example/setup.exe", result.Manifest.DownloadUrl);
        Assert.Equal("2026-12-01", result.Manifest.ReleaseDate);
    }

    [Fact]
    public async Task MinimumAboveTheRunningVersionMakesTheUpdateRequired()
    {
        // For a running 1.4, latest is 3.0.0 and minimum is 2.0, so the minimum is above the
        // running version and updating is required.
        UpdateCheckResult result = await CheckAgainstStandIn(Manifest($"{Current.Major + 2}.0.0", $"{Current.Major + 1}.0"));

        Assert.True(result.UpdateAvailable);
        Assert.True(result.MustUpdate);
    }

    [Fact]
    public async Task SameVersionWrittenShorterIsNoUpdate()
    {
        UpdateCheckResult result = await CheckAgainstStandIn(Manifest($"{Current.Major}.{Current.Minor}", $"{Current.Major}.{Current.Minor}"));

        Assert.Null(result.Error);
        Assert.NotNull(result.Manifest);
        Assert.False(result.UpdateAvailable);
        Assert.False(result.MustUpdate);
        Assert.Equal(Current.ToString(3), result.CurrentVersion.ToString(3));
    }

    [Fact]
    public async Task UnreachableServerGivesAnErrorAndNoManifest()
    {
        string url;
        // The server is disposed right after its URL is read, so nothing answers at that address
        // during the check.
        using (var server = new UpdateServerStandIn(_manifest)) url = server.Url;

        UpdateCheckResult result = await new UpdateService(url).CheckAsync();

        Assert.Equal("The update server could not be reached.", result.Error);
        Assert.Null(result.Manifest);
        Assert.False(result.UpdateAvailable);
    }

    /// <summary>
    /// The cases are a missing file (404), malformed JSON, an unparsable latest version, and a
    /// parsable latest with an unparsable minimum.
    /// </summary>
    [Theory]
    [InlineData(null, "status 404")]
    [InlineData("{ not json", "could not be read")]
    [InlineData("""{"latestVersion":"two"}""", "readable version")]
    [InlineData("""{"latestVersion":"9.0","minimumSupportedVersion":"soon"}""", "readable version")]
    public async Task UnusableAnswerGivesAnError(string? json, string expected)
    {
        UpdateCheckResult result = await CheckAgainstStandIn(json);

        Assert.Contains(expected, result.Error);
        Assert.Null(result.Manifest);
        Assert.False(result.MustUpdate);
    }
}
