/*
 * Registers or removes a per-user Run entry that starts the running executable at sign-in, and
 * reports its state, including Explorer's StartupApproved override. Enabling writes the command
 * and deletes any approved-state value, so an earlier disable in Explorer no longer applies.
 */
using Microsoft.Win32;

namespace DorviTia.Services;

public static class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string StartupApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string ValueName = "DorviTia";

    public static void SetEnabled(bool enabled, bool startMinimized)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true)!;
        if (enabled)
        {
            string executable = Environment.ProcessPath ?? throw new InvalidOperationException("The application executable path is unavailable.");
            // Example value: "C:\Apps\app.exe" --startup --minimized. The quotes keep paths that
            // contain spaces intact.
            key.SetValue(ValueName, $"\"{executable}\" --startup{(startMinimized ? " --minimized" : string.Empty)}", RegistryValueKind.String);
            using RegistryKey? approved = Registry.CurrentUser.CreateSubKey(StartupApprovedKey, writable: true);
            approved?.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        else
        {
            // Disabling removes both the Run value and its approved-state value, and missing
            // values are ignored.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            using RegistryKey? approved = Registry.CurrentUser.CreateSubKey(StartupApprovedKey, writable: true);
            approved?.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }

    /// <summary>Returns a user-facing status because Explorer can keep a Run entry registered but disabled.</summary>
    public static string GetStatus()
    {
        using RegistryKey? run = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
        if (run?.GetValue(ValueName) is not string command || string.IsNullOrWhiteSpace(command))
        {
            return "Not registered";
        }

        using RegistryKey? approved = Registry.CurrentUser.OpenSubKey(StartupApprovedKey, writable: false);
        // Only a non-empty binary value whose first byte is 0x03 is reported as disabled. Any
        // other value, or no value, counts as registered.
        if (approved?.GetValue(ValueName) is byte[] state && state.Length > 0 && state[0] == 0x03)
        {
            return "Registered but disabled by Windows: " + command;
        }
        return "Registered: " + command;
    }
}
