using DorviTia.Services;
using DorviTia.Stubs;

namespace DorviTia.Tests;

public class ApplicationLicenseServiceTests
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dorvitia-").FullName;

    private static string UnreachableUrl()
    {
        using var server = new LicenseServerStandIn();
        return server.Url;
    }

    [Fact]
    public async Task ActivationRefusedByTheServerLeavesPaidLocked()
    {
        using var server = new LicenseServerStandIn();
        using var license = new ApplicationLicenseService(_folder, server.Url);

        bool activated = await license.ActivateAsync("it@example.com", "AAAA-BBBB-CCCC");

        Assert.False(activated);
        Assert.False(license.IsPaidValid);
        Assert.False(license.HasStoredActivation);
        Assert.Contains(LicenseServerStandIn.Reason, license.Status);
        Assert.False(File.Exists(license.CachePath));
    }

    [Theory]
    [InlineData("it@example.com", " ", "license key")]
    [InlineData("  ", "AAAA-BBBB-CCCC", "email")]
    public async Task MissingEmailOrKeyIsRefusedBeforeAnyCall(string email, string key, string missing)
    {
        // The address is closed: a call would end in "could not be reached" instead.
        using var license = new ApplicationLicenseService(_folder, UnreachableUrl());

        Assert.False(await license.ActivateAsync(email, key));

        Assert.Contains(missing, license.Status);
        Assert.DoesNotContain("reached", license.Status);
        Assert.False(license.IsPaidValid);
    }

    [Fact]
    public async Task UnreachableServerActivatesNothing()
    {
        using var license = new ApplicationLicenseService(_folder, UnreachableUrl());

        Assert.False(await license.ActivateAsync("it@example.com", "AAAA-BBBB-CCCC"));

        Assert.Contains("could not be reached", license.Status);
        Assert.False(license.IsPaidValid);
        Assert.False(license.HasStoredActivation);
    }

    [Fact]
    public async Task FreshDataFolderHasNoActivationAndKeepsItsInstallationId()
    {
        using var server = new LicenseServerStandIn();
        using var license = new ApplicationLicenseService(_folder, server.Url);

        await license.InitializeAsync();
        await license.CheckInAsync();
        await license.DeactivateAsync();

        Assert.False(license.HasStoredActivation);
        Assert.False(license.IsPaidValid);
        Assert.Equal("No license is activated on this device.", license.Status);
        Assert.Equal(string.Empty, license.CustomerEmail);
        Assert.StartsWith(_folder, license.CachePath);
        using var again = new ApplicationLicenseService(_folder, server.Url);
        Assert.Equal(license.InstallationId, again.InstallationId);
    }
}
