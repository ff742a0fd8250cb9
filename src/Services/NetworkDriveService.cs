/*
 * Maps, lists and removes Windows network drive connections through the WNet functions in mpr.dll
 * and the NetUse functions in Netapi32.dll. Drive letters and UNC paths go through
 * NormalizeDriveLetter and NormalizeUnc before they reach native calls. Server matching compares
 * the "\\server" root that GetServerRoot produces. GetMappedDrives supplies the drive view that
 * the server-wide methods search for letters on a server; those methods then sweep the NetUseEnum
 * and WNetOpenEnum results and finally cancel the UNC path and server root directly. Failures on
 * map, disconnect and drive-letter removal become Win32Exception, while the other sweep calls only
 * count their successes.
 */
using DorviTia.Models;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DorviTia.Services;

public sealed class NetworkDriveService
{
    private const int RESOURCETYPE_DISK = 0x00000001;
    private const int CONNECT_UPDATE_PROFILE = 0x00000001;
    private const int NO_ERROR = 0;
    /// <summary>
    /// Returned when the name has no connection; the replace step in MapDrive and the drive-letter
    /// loop in DisconnectActiveConnectionsToServer treat it as already gone.
    /// </summary>
    private const int ERROR_NOT_CONNECTED = 2250;

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int WNetAddConnection2(NETRESOURCE netResource, string? password, string? username, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

    public void MapDrive(string driveLetter, string remotePath, bool persistent, bool replaceExisting, string? username = null, string? password = null)
    {
        driveLetter = NormalizeDriveLetter(driveLetter);
        remotePath = NormalizeUnc(remotePath);
        // With replaceExisting, any mapping on the letter is force-cancelled with
        // CONNECT_UPDATE_PROFILE, so its remembered entry is removed too. A letter with nothing
        // mapped returns ERROR_NOT_CONNECTED, which is accepted.
        if (replaceExisting)
        {
            int removeResult = WNetCancelConnection2(driveLetter, CONNECT_UPDATE_PROFILE, force: true);
            bool removedOrAlreadyAbsent = removeResult == NO_ERROR || removeResult == ERROR_NOT_CONNECTED;
            if (!removedOrAlreadyAbsent)
            {
                throw new Win32Exception(removeResult, $"Could not replace {driveLetter}: {new Win32Exception(removeResult).Message}");
            }
        }
        var resource = new NETRESOURCE { lpLocalName = driveLetter, lpRemoteName = remotePath };
        // When persistent is set, CONNECT_UPDATE_PROFILE asks Windows to remember the mapping for
        // later sign-ins. A null username or password is passed straight through to the API.
        int result = WNetAddConnection2(resource, password, username, persistent ? CONNECT_UPDATE_PROFILE : 0);
        if (result != NO_ERROR)
        {
            throw BuildNetworkException(result, remotePath);
        }
    }

    public void Disconnect(string driveLetter, bool removePersistentMapping = true, bool force = true)
    {
        driveLetter = NormalizeDriveLetter(driveLetter);
        // When removePersistentMapping is false, the flag is 0, so only the live connection is
        // cancelled and the remembered mapping stays in the user profile.
        int result = WNetCancelConnection2(driveLetter, removePersistentMapping ? CONNECT_UPDATE_PROFILE : 0, force);
        if (result != NO_ERROR)
        {
            throw new Win32Exception(result, $"Could not disconnect {driveLetter}: {new Win32Exception(result).Message}");
        }
    }

    public IReadOnlyList<MappedDrive> GetMappedDrives()
    {
        var drives = new List<MappedDrive>();
        foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Network))
        {
            // DriveInfo names look like "Z:\"; trimming gives "Z:", the form that
            // NormalizeDriveLetter and WNetGetConnection take.
            string letter = drive.Name.TrimEnd('\\');
            bool ready = false;
            // IsReady can throw for an unreachable share; that drive is then reported as
            // Unavailable instead of stopping the listing.
            try { ready = drive.IsReady; } catch (IOException) { }
            drives.Add(new MappedDrive
            {
                DriveLetter = letter,
                RemotePath = TryGetRemoteName(letter) ?? "Network drive",
                Status = ready ? "Connected" : "Unavailable",
                ReconnectAtSignIn = IsPersistentMapping(letter)
            });
        }
        return drives.OrderBy(d => d.DriveLetter).ToList();
    }

    private static string? TryGetRemoteName(string driveLetter)
    {
        // The buffer holds 1024 characters. If the lookup fails, null is returned and the caller
        // shows the placeholder.
        int length = 1024;
        var builder = new StringBuilder(length);
        return WNetGetConnection(NormalizeDriveLetter(driveLetter), builder, ref length) == NO_ERROR ? builder.ToString() : null;
    }

    private static bool IsPersistentMapping(string driveLetter)
    {
        // "z" and "Z:" both become "Z", the subkey name under HKCU\Network where Windows keeps
        // remembered mappings. A string RemotePath value in that subkey marks the drive as
        // reconnecting at sign-in.
        string letter = NormalizeDriveLetter(driveLetter)[0].ToString();
        using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey($@"Network\{letter}");
        return key?.GetValue("RemotePath") is string;
    }

    private static string NormalizeDriveLetter(string driveLetter)
    {
        // Accepts "z", "z:" or "z:\" with surrounding spaces and returns "Z:". Anything that is
        // not one letter followed by a colon, such as "zz" or "1:", throws ArgumentException.
        string value = driveLetter.Trim().TrimEnd('\\');
        if (value.Length == 1) value += ":";
        if (value.Length != 2 || !char.IsLetter(value[0]) || value[1] != ':')
        {
            throw new ArgumentException("Select a valid drive letter.");
        }
        return value.ToUpperInvariant();
    }

    private static string NormalizeUnc(string path)
    {
        string value = path.Trim();
        if (!value.StartsWith(@"\\", StringComparison.Ordinal))
        {
            throw new ArgumentException(@"Network path must be a UNC path, for example \\server\share.");
        }
        // Example: " \\srv\\share\dir\ " is trimmed, keeps its leading double backslash, splits
        // into srv, share and dir, and is rebuilt as "\\srv\share\dir", which collapses doubled
        // and trailing separators. "\\srv" alone gives one part and is rejected.
        string[] parts = value.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            throw new ArgumentException(@"Network path must include a server and share name.");
        }
        return @"\\" + parts[0] + @"\" + string.Join('\\', parts.Skip(1));
    }

    /// <summary>
    /// The sequential layout and field order mirror the native NETRESOURCE. Because it is a class,
    /// it is marshalled by reference, as WNetAddConnection2 expects. dwType defaults to disk, so
    /// callers only set the two names.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class NETRESOURCE
    {
        public int dwScope;
        public int dwType = RESOURCETYPE_DISK;
        public int dwDisplayType;
        public int dwUsage;
        public string? lpLocalName;
        public string? lpRemoteName;
        public string? lpComment;
        public string? lpProvider;
    }

    private const int ERROR_NO_MORE_ITEMS = 259;
    private const int ERROR_MORE_DATA = 234;
    private const int USE_LOTS_OF_FORCE = 2;
    private const int RESOURCE_CONNECTED = 0x00000001;
    private const int RESOURCETYPE_ANY = 0;
    private const int MAX_PREFERRED_LENGTH = -1;

    [DllImport("mpr.dll", EntryPoint = "WNetOpenEnum", CharSet = CharSet.Unicode)]
    private static extern int WNetOpenEnum(int scope, int type, int usage, IntPtr resource, out IntPtr enumHandle);

    [DllImport("mpr.dll", EntryPoint = "WNetEnumResource", CharSet = CharSet.Unicode)]
    private static extern int WNetEnumResource(IntPtr enumHandle, ref int count, IntPtr buffer, ref int bufferSize);

    [DllImport("mpr.dll", EntryPoint = "WNetCloseEnum")]
    private static extern int WNetCloseEnum(IntPtr enumHandle);

    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUseEnum(string? server, int level, out IntPtr buffer, int preferredMaximumLength, out int entriesRead, out int totalEntries, ref int resumeHandle);

    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUseDel(string? server, string useName, int forceCondition);

    [DllImport("Netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);

    /// <summary>
    /// These structs hold raw pointers because the strings live in a buffer owned by the native
    /// call. They are read with PtrToStringUni while that buffer is still allocated.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct USE_INFO_0
    {
        public IntPtr ui0_local;
        public IntPtr ui0_remote;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NETRESOURCE_NATIVE
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        public IntPtr lpLocalName;
        public IntPtr lpRemoteName;
        public IntPtr lpComment;
        public IntPtr lpProvider;
    }

    public void DisconnectAndCloseUnusedServerSession(string driveLetter, string remotePath)
    {
        // The drive is removed first so that the check below does not count it. The other
        // connections to its server are swept only when no remaining mapped drive points at the
        // same server root, and the results of those sweep calls are ignored.
        Disconnect(driveLetter);
        string serverRoot = GetServerRoot(remotePath);
        // TryGetServerRoot skips drives whose remote name did not resolve. The comparison ignores
        // case, so "\\SRV" and "\\srv" count as the same server.
        bool serverHasOtherMappedDrive = GetMappedDrives()
            .Any(d => TryGetServerRoot(d.RemotePath, out string? root) && root.Equals(serverRoot, StringComparison.OrdinalIgnoreCase));
        if (!serverHasOtherMappedDrive)
        {
            CloseNetUseConnectionsToServer(serverRoot);
            CloseEnumeratedConnectionsToServer(serverRoot);
            WNetCancelConnection2(NormalizeUnc(remotePath), 0, force: true);
            WNetCancelConnection2(serverRoot, 0, force: true);
        }
    }

    /// <summary>
    /// Force-closes the active connections to the server in the selected UNC path, including
    /// drive-letter connections to it, and returns how many were closed.
    /// </summary>
    public int DisconnectActiveConnectionsToServer(string remotePath)
    {
        string serverRoot = GetServerRoot(remotePath);
        // Only cancels that returned NO_ERROR are added to the total.
        int closed = CloseNetUseConnectionsToServer(serverRoot);
        closed += CloseEnumeratedConnectionsToServer(serverRoot);

        // Also remove any drive-letter mappings that point to this server.
        foreach (var mapping in GetMappedDrives().Where(d => TryGetServerRoot(d.RemotePath, out string? root) && root.Equals(serverRoot, StringComparison.OrdinalIgnoreCase)))
        {
            // Drive letters still present after the two sweeps are cancelled with flags 0, without
            // CONNECT_UPDATE_PROFILE. ERROR_NOT_CONNECTED here means the connection is already
            // gone and is not counted; any other error throws.
            int disconnected = WNetCancelConnection2(mapping.DriveLetter, 0, force: true);
            if (disconnected == NO_ERROR) closed++;
            else if (disconnected != ERROR_NOT_CONNECTED) throw new Win32Exception(disconnected, $"Could not disconnect the active session on {mapping.DriveLetter}: {new Win32Exception(disconnected).Message}");
        }

        // Last, the share path and the bare server root are cancelled directly to cover
        // connections made to them without a drive letter.
        if (WNetCancelConnection2(NormalizeUnc(remotePath), 0, force: true) == NO_ERROR) closed++;
        if (WNetCancelConnection2(serverRoot, 0, force: true) == NO_ERROR) closed++;
        return closed;
    }

    private static int CloseEnumeratedConnectionsToServer(string serverRoot)
    {
        // Enumerates currently connected resources of any type. If the enumeration cannot be
        // opened, nothing is closed and 0 is returned.
        int result = WNetOpenEnum(RESOURCE_CONNECTED, RESOURCETYPE_ANY, 0, IntPtr.Zero, out IntPtr enumHandle);
        if (result != NO_ERROR) return 0;

        int closed = 0;
        try
        {
            int bufferSize = 64 * 1024;
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
            try
            {
                // At most 32 rounds, which bounds the work if the enumeration keeps returning
                // data.
                for (int round = 0; round < 32; round++)
                {
                    // A count of -1 asks WNetEnumResource for as many entries as fit, and on
                    // return count holds the number of entries written into the buffer.
                    int count = -1;
                    int requiredBufferSize = bufferSize;
                    int enumResult = WNetEnumResource(enumHandle, ref count, buffer, ref requiredBufferSize);
                    if (enumResult == ERROR_NO_MORE_ITEMS) break;
                    // The buffer is regrown to at least the reported size and at least double its
                    // current size (64 KB becomes 128 KB), and the round is retried. If the
                    // reported size is not larger than the current buffer, the loop stops instead
                    // of retrying forever.
                    if (enumResult == ERROR_MORE_DATA)
                    {
                        if (requiredBufferSize <= bufferSize) break;
                        Marshal.FreeHGlobal(buffer);
                        bufferSize = Math.Max(requiredBufferSize, bufferSize * 2);
                        buffer = Marshal.AllocHGlobal(bufferSize);
                        continue;
                    }
                    if (enumResult != NO_ERROR) break;

                    int itemSize = Marshal.SizeOf<NETRESOURCE_NATIVE>();
                    for (int i = 0; i < count; i++)
                    {
                        var item = Marshal.PtrToStructure<NETRESOURCE_NATIVE>(buffer + (i * itemSize));
                        string? remote = item.lpRemoteName == IntPtr.Zero ? null : Marshal.PtrToStringUni(item.lpRemoteName);
                        if (remote is null || !IsOnServer(remote, serverRoot)) continue;
                        string? local = item.lpLocalName == IntPtr.Zero ? null : Marshal.PtrToStringUni(item.lpLocalName);
                        // Connections with a drive letter are cancelled by that letter, and
                        // deviceless ones by their remote name.
                        string target = string.IsNullOrWhiteSpace(local) ? remote : local;
                        if (WNetCancelConnection2(target, 0, force: true) == NO_ERROR) closed++;
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            WNetCloseEnum(enumHandle);
        }
        return closed;
    }

    private static int CloseNetUseConnectionsToServer(string serverRoot)
    {
        int closed = 0;
        int resume = 0;
        for (int attempt = 0; attempt < 32; attempt++)
        {
            // MAX_PREFERRED_LENGTH lets NetUseEnum allocate a buffer large enough for its entries.
            // The resume handle continues from the previous call while the status is
            // ERROR_MORE_DATA, for up to 32 calls.
            int status = NetUseEnum(null, 0, out IntPtr buffer, MAX_PREFERRED_LENGTH, out int read, out _, ref resume);
            try
            {
                if (status is NO_ERROR or ERROR_MORE_DATA)
                {
                    int itemSize = Marshal.SizeOf<USE_INFO_0>();
                    for (int i = 0; i < read; i++)
                    {
                        var item = Marshal.PtrToStructure<USE_INFO_0>(buffer + (i * itemSize));
                        string? remotePath = item.ui0_remote == IntPtr.Zero ? null : Marshal.PtrToStringUni(item.ui0_remote);
                        if (remotePath is null || !IsOnServer(remotePath, serverRoot)) continue;
                        // The remote path is used as the use name, and USE_LOTS_OF_FORCE requests
                        // forced deletion.
                        if (NetUseDel(null, remotePath, USE_LOTS_OF_FORCE) == NO_ERROR) closed++;
                    }
                }
            }
            finally
            {
                // The API-allocated buffer is freed in every round, including rounds whose status
                // was an error but which still returned a buffer.
                if (buffer != IntPtr.Zero) NetApiBufferFree(buffer);
            }

            if (status != ERROR_MORE_DATA) break;
        }
        return closed;
    }
    public bool HasMappedDriveOnServer(string remotePath)
    {
        string serverRoot = GetServerRoot(remotePath);
        return GetMappedDrives().Any(d => TryGetServerRoot(d.RemotePath, out string? root) && root.Equals(serverRoot, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsOnServer(string remotePath, string serverRoot)
    {
        // Example with root "\\srv": "\\srv" and "\\srv\share" match, but "\\srv2\share" does not,
        // because the root must either end the path or be followed by a backslash.
        return remotePath.Equals(serverRoot, StringComparison.OrdinalIgnoreCase)
            || remotePath.StartsWith(serverRoot + @"\", StringComparison.OrdinalIgnoreCase);
    }

    private static string GetServerRoot(string path)
    {
        // Example: "\\srv\share\dir" gives "\\srv". Invalid paths throw ArgumentException from
        // NormalizeUnc.
        string[] parts = NormalizeUnc(path).TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return @"\\" + parts[0];
    }

    private static bool TryGetServerRoot(string path, out string serverRoot)
    {
        // Turns ArgumentException into false so the listing filters can skip remote names that are
        // not UNC paths.
        try { serverRoot = GetServerRoot(path); return true; }
        catch (ArgumentException) { serverRoot = string.Empty; return false; }
    }


    private static Exception BuildNetworkException(int code, string remotePath)
    {
        string windowsMessage = new Win32Exception(code).Message;
        // Common Win32 codes get specific wording, and any other code falls back to the path plus
        // Windows' own message. The code stays on the returned Win32Exception, so callers can
        // still test it.
        string message = code switch
        {
            53 => "The network path was not found. Check the server/share name and connectivity.",
            67 => "The network share name could not be found.",
            85 => "That drive letter is already in use.",
            86 => "The supplied network password is incorrect.",
            1219 => "Windows already has a connection to this server using different credentials. Disconnect the existing connection first, then try again.",
            1326 => "The username or password is incorrect.",
            5 => "Access was denied. The selected account does not have permission to this share.",
            _ => $"Windows could not map {remotePath}. {windowsMessage}"
        };
        return new Win32Exception(code, message);
    }
}
