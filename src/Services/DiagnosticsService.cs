using System.IO;

namespace DorviTia.Services;

/// <summary>
/// Appends timestamped events to a log file in the data folder; calls may come from any thread.
/// </summary>
public sealed class DiagnosticsService
{
    private readonly object _gate = new();

    public DiagnosticsService(string dataFolder)
    {
        Path = System.IO.Path.Combine(dataFolder, "diagnostics.log");
    }

    public string Path { get; }

    public void Write(string eventName, string message)
    {
        // Line breaks inside the message are flattened so each event stays on one line.
        string line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}  {eventName}  {message.ReplaceLineEndings(" ")}{Environment.NewLine}";
        lock (_gate)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.AppendAllText(Path, line);
        }
    }

    public string Read()
    {
        lock (_gate)
        {
            return File.Exists(Path) ? File.ReadAllText(Path) : string.Empty;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            if (File.Exists(Path)) File.WriteAllText(Path, string.Empty);
        }
    }
}
