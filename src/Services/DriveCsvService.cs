using DorviTia.Models;
using System.IO;
using System.Text;

namespace DorviTia.Services;

/// <summary>
/// Writes and reads drive lists as CSV: drive letter, network path and reconnect at sign-in, never
/// credentials.
/// </summary>
public static class DriveCsvService
{
    private const string LetterHeader = "Drive letter";
    private const string PathHeader = "Network path";
    private const string ReconnectHeader = "Reconnect at sign-in";

    public static void Export(string path, IReadOnlyList<MappedDrive> drives)
    {
        var text = new StringBuilder();
        text.AppendLine(string.Join(',', LetterHeader, PathHeader, ReconnectHeader));
        foreach (MappedDrive drive in drives)
        {
            text.AppendLine(string.Join(',', Quote(drive.DriveLetter), Quote(drive.RemotePath), drive.ReconnectAtSignIn ? "true" : "false"));
        }
        File.WriteAllText(path, text.ToString());
    }

    public static IReadOnlyList<DriveImportEntry> Import(string path)
    {
        List<List<string>> rows = ReadRows(File.ReadAllText(path));
        // Columns are found by header name, ignoring case, so their order does not matter.
        List<string> header = rows.Count > 0 ? rows[0] : [];
        int letter = header.FindIndex(h => h.Equals(LetterHeader, StringComparison.OrdinalIgnoreCase));
        int remote = header.FindIndex(h => h.Equals(PathHeader, StringComparison.OrdinalIgnoreCase));
        int reconnect = header.FindIndex(h => h.Equals(ReconnectHeader, StringComparison.OrdinalIgnoreCase));
        if (letter < 0 || remote < 0)
        {
            throw new InvalidDataException($"The file is not a drive list: it needs a \"{LetterHeader}\" column and a \"{PathHeader}\" column.");
        }

        return rows.Skip(1)
            .Select(row => new DriveImportEntry
            {
                DriveLetter = Field(row, letter),
                RemotePath = Field(row, remote),
                ReconnectAtSignIn = bool.TryParse(Field(row, reconnect), out bool value) && value
            })
            .ToList();
    }

    private static string Field(List<string> row, int index) => index >= 0 && index < row.Count ? row[index].Trim() : string.Empty;

    private static string Quote(string value)
        => value.IndexOfAny([',', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Splits the text into rows of fields; a quoted field may hold commas, line breaks and doubled
    /// quotes, and blank lines are skipped.
    /// </summary>
    private static List<List<string>> ReadRows(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        bool rowHasContent = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
                else quoted = false;
            }
            else if (c == '"') { quoted = true; rowHasContent = true; }
            else if (c == ',') { row.Add(field.ToString()); field.Clear(); rowHasContent = true; }
            else if (c == '\r' || c == '\n') EndRow();
            else { field.Append(c); rowHasContent |= !char.IsWhiteSpace(c); }
        }
        EndRow();
        return rows;

        void EndRow()
        {
            if (rowHasContent)
            {
                row.Add(field.ToString());
                rows.Add(row);
            }
            row = [];
            field.Clear();
            rowHasContent = false;
        }
    }
}
