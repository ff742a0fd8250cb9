/*
 * Tests how ProfileService stores connection profiles and settings in a data folder: defaults for
 * an empty folder, upserts keyed on drive letter, removal that needs both letter and path, and
 * recovery from a backup when the profile file is damaged. Each test builds its services over a
 * new temp folder, so saved state carries over only between calls within one test.
 */
using DorviTia.Models;
using DorviTia.Services;

namespace DorviTia.Tests;

public class ProfileServiceTests
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dorvitia-").FullName;

    [Fact]
    public void EmptyDataFolderGivesNoProfilesAndWorkingDefaults()
    {
        var service = new ProfileService(_folder);

        Assert.Empty(service.LoadProfiles());
        AppSettings settings = service.LoadSettings();
        // With no saved settings the tier defaults to "Free" and the timeout is positive.
        Assert.Equal("Free", settings.LicenseTier);
        Assert.True(settings.OperationTimeoutSeconds > 0);
    }

    [Fact]
    public void UpsertReplacesTheProfileOnTheSameLetter()
    {
        var service = new ProfileService(_folder);
        service.UpsertProfile(new ConnectionProfile { DriveLetter = "S:", RemotePath = @"\\srv\old" });
        service.UpsertProfile(new ConnectionProfile { DriveLetter = "T:", RemotePath = @"\\srv\other" });
        // Lower-case "s:" replaces the S: profile, so letters match without regard to case, while
        // T: stays, leaving two profiles with distinct Ids.
        service.UpsertProfile(new ConnectionProfile { DriveLetter = "s:", RemotePath = @"\\srv\new" });

        List<ConnectionProfile> profiles = service.LoadProfiles();
        Assert.Equal(2, profiles.Count);
        // The stored letter may be either "S:" or "s:", so the lookup ignores case.
        Assert.Equal(@"\\srv\new", profiles.Single(p => p.DriveLetter.Equals("S:", StringComparison.OrdinalIgnoreCase)).RemotePath);
        Assert.NotEqual(profiles[0].Id, profiles[1].Id);
    }

    [Fact]
    public void RemoveNeedsLetterAndPathToMatch()
    {
        var service = new ProfileService(_folder);
        service.UpsertProfile(new ConnectionProfile { DriveLetter = "S:", RemotePath = @"\\srv\share" });

        // A wrong path or a wrong letter alone returns false and keeps the profile.
        Assert.False(service.RemoveProfile("S:", @"\\srv\elsewhere"));
        Assert.False(service.RemoveProfile("T:", @"\\srv\share"));
        // The match ignores letter case, path case, surrounding spaces and a trailing backslash.
        Assert.True(service.RemoveProfile("s:", @" \\SRV\share\ "));
        Assert.Empty(service.LoadProfiles());
    }

    [Fact]
    public void DamagedProfileFileIsRecoveredFromItsBackup()
    {
        var service = new ProfileService(_folder);
        service.UpsertProfile(new ConnectionProfile { DriveLetter = "S:", RemotePath = @"\\srv\share", EncryptedPassword = "c2VjcmV0" });
        service.UpsertProfile(new ConnectionProfile { DriveLetter = "T:", RemotePath = @"\\srv\two" });
        // Only the main file is damaged; the test expects recovery to return just S:, so the
        // backup holds the profiles as they stood before the latest save.
        File.WriteAllText(Path.Combine(_folder, "connections.json"), "{ damaged");

        ConnectionProfile recovered = Assert.Single(service.LoadProfiles());
        Assert.Equal("S:", recovered.DriveLetter);
        // HasSavedCredential is expected to be true because the recovered S: profile still carries
        // the EncryptedPassword set on it above.
        Assert.True(recovered.HasSavedCredential);

        // A save made after the fallback keeps the good backup instead of copying the damage over it.
        service.UpsertProfile(new ConnectionProfile { DriveLetter = "U:", RemotePath = @"\\srv\three" });
        File.WriteAllText(Path.Combine(_folder, "connections.json"), "{ damaged");
        // U: is missing from the result because it was saved only into the main file that was just
        // damaged again.
        Assert.Equal("S:", Assert.Single(service.LoadProfiles()).DriveLetter);
    }
}
