/*
 * Persists connection profiles and application settings as indented JSON files in one data folder,
 * with a backup copy for each file. A save writes a .tmp file, copies the current file to .backup
 * only if it still parses, and then moves the temp file over it. A load falls back to that backup
 * when the live file cannot be read or parsed. Profile changes are load-modify-save cycles keyed
 * on the drive letter.
 */
using DorviTia.Models;
using System.IO;
using System.Text.Json;

namespace DorviTia.Services;

public sealed class ProfileService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    public string DataFolder => _folder;

    private readonly string _folder;
    private string ProfilesPath => Path.Combine(_folder, "connections.json");
    private string SettingsPath => Path.Combine(_folder, "settings.json");
    private string ProfilesBackupPath => ProfilesPath + ".backup";
    private string SettingsBackupPath => SettingsPath + ".backup";
    public ProfileService(string? dataFolder = null)
    {
        // With no folder given, data goes under the user's local application data folder.
        _folder = dataFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galmenix", "DriveMapper");
    }

    public List<ConnectionProfile> LoadProfiles()
        => LoadWithRecovery<List<ConnectionProfile>>(ProfilesPath, ProfilesBackupPath) ?? [];

    public AppSettings LoadSettings()
        => LoadWithRecovery<AppSettings>(SettingsPath, SettingsBackupPath) ?? new AppSettings();

    public void EnsureDataFolder()
    {
        Directory.CreateDirectory(_folder);
    }

    public void SaveSettings(AppSettings settings) => Save(SettingsPath, settings);

    public void UpsertProfile(ConnectionProfile profile)
    {
        var profiles = LoadProfiles();
        // Drive letters compare without regard to case, so saving "z:" replaces an existing "Z:"
        // profile and each letter keeps at most one profile.
        profiles.RemoveAll(p => p.DriveLetter.Equals(profile.DriveLetter, StringComparison.OrdinalIgnoreCase));
        profile.UpdatedAt = DateTimeOffset.UtcNow;
        profiles.Add(profile);
        Save(ProfilesPath, profiles.OrderBy(p => p.DriveLetter).ToList());
    }

    public bool RemoveProfile(string driveLetter, string remotePath)
    {
        var profiles = LoadProfiles();
        int before = profiles.Count;
        // Both the letter and the path must match. Spaces and trailing backslashes are ignored, so
        // "\\srv\share\" removes a profile saved as "\\srv\share".
        profiles.RemoveAll(p => p.DriveLetter.Equals(driveLetter, StringComparison.OrdinalIgnoreCase)
            && NormalizePath(p.RemotePath).Equals(NormalizePath(remotePath), StringComparison.OrdinalIgnoreCase));
        if (profiles.Count == before) return false;
        Save(ProfilesPath, profiles);
        return true;
    }

    private static string NormalizePath(string path) => path.Trim().TrimEnd('\\');

    private T? Load<T>(string path)
        => !File.Exists(path) ? default : JsonSerializer.Deserialize<T>(File.ReadAllText(path));

    /// <summary>
    /// Protects against interrupted writes or damaged state files. If the current JSON file is invalid
    /// or cannot be read, the last backup is loaded instead.
    /// </summary>
    private T? LoadWithRecovery<T>(string path, string backupPath)
    {
        try
        {
            // The filters below only catch when a backup exists, so without one the exception
            // reaches the caller. A backup that also fails to parse throws from here.
            return Load<T>(path);
        }
        catch (JsonException) when (File.Exists(backupPath))
        {
            return Load<T>(backupPath);
        }
        catch (IOException) when (File.Exists(backupPath))
        {
            return Load<T>(backupPath);
        }
    }

    private void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(_folder);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, JsonOptions));
        if (File.Exists(path))
        {
            try
            {
                // Parsing the live file first keeps a damaged file from overwriting the last good
                // backup.
                Load<T>(path);
                File.Copy(path, path + ".backup", overwrite: true);
            }
            catch (JsonException)
            {
                // A damaged live file is not copied, so the good backup it fell back to stays.
            }
        }
        // The live file is untouched until this single move, so an interrupted write leaves the
        // previous file in place beside the .tmp file.
        File.Move(temp, path, overwrite: true);
    }


    public void DeleteAllAppData()
    {
        foreach (var file in new[] { ProfilesPath, ProfilesBackupPath, SettingsPath, SettingsBackupPath })
        {
            if (File.Exists(file)) File.Delete(file);
        }
    }
}
