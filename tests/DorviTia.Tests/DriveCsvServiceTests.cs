/*
 * Tests the round trip between exporting mapped drives to CSV and importing them back, plus how
 * import reads hand-written files. Each test writes its own file in a fresh temp folder and reads
 * it back through DriveCsvService.
 */
using DorviTia.Models;
using DorviTia.Services;

namespace DorviTia.Tests;

public class DriveCsvServiceTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own temp subfolder and
    /// file name.
    /// </summary>
    private readonly string _file = Path.Combine(Directory.CreateTempSubdirectory("dorvitia-").FullName, "drives.csv");

    [Fact]
    public void ExportThenImportGivesBackTheSameDrives()
    {
        // The first path holds a comma and the second holds double quotes, so the round trip only
        // passes if export quotes and escapes these fields and import undoes that.
        var drives = new List<MappedDrive>
        {
            new() { DriveLetter = "S:", RemotePath = @"\\srv\sales, 2026", ReconnectAtSignIn = true, HasSavedCredential = true },
            new() { DriveLetter = "T:", RemotePath = @"\\srv\the ""team"" share", ReconnectAtSignIn = false }
        };

        DriveCsvService.Export(_file, drives);
        IReadOnlyList<DriveImportEntry> entries = DriveCsvService.Import(_file);

        // Only letter, path and reconnect flag are compared, in order, so HasSavedCredential is
        // not expected back from the file.
        Assert.Equal(drives.Select(d => (d.DriveLetter, d.RemotePath, d.ReconnectAtSignIn)),
            entries.Select(e => (e.DriveLetter, e.RemotePath, e.ReconnectAtSignIn)));
        Assert.DoesNotContain("password", File.ReadAllText(_file), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void ImportFindsColumnsByHeaderAndSkipsBlankLines()
    {
        // The columns come in reversed order with one header in upper case, the lines mix CRLF and
        // LF, and there is an empty line and a whitespace-only line; "true" must read as true and
        // "no" as false.
        File.WriteAllText(_file, "Reconnect at sign-in,NETWORK PATH,Drive letter\r\n\r\ntrue,\"\\\\srv\\a,b\",X:\n   \nno,\\\\srv\\c,Y:\n");

        IReadOnlyList<DriveImportEntry> entries = DriveCsvService.Import(_file);

        Assert.Equal(2, entries.Count);
        Assert.Equal(("X:", @"\\srv\a,b", true), (entries[0].DriveLetter, entries[0].RemotePath, entries[0].ReconnectAtSignIn));
        Assert.Equal(("Y:", @"\\srv\c", false), (entries[1].DriveLetter, entries[1].RemotePath, entries[1].ReconnectAtSignIn));
    }

    /// <summary>
    /// The cases lack the path column, lack the letter column, or are empty, and each message must
    /// name both required columns.
    /// </summary>
    [Theory]
    [InlineData("Drive letter,Reconnect at sign-in\nS:,true\n")]
    [InlineData("Network path\n\\\\srv\\share\n")]
    [InlineData("")]
    public void ImportWithoutTheLetterOrPathColumnFailsWithASentence(string text)
    {
        File.WriteAllText(_file, text);

        var error = Assert.Throws<InvalidDataException>(() => DriveCsvService.Import(_file));
        Assert.Contains("Drive letter", error.Message);
        Assert.Contains("Network path", error.Message);
    }
}
