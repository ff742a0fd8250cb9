using DorviTia.Services;

namespace DorviTia.Tests;

public class DiagnosticsServiceTests
{
    private readonly DiagnosticsService _log = new(Path.Combine(Directory.CreateTempSubdirectory("dorvitia-").FullName, "data"));

    [Fact]
    public void LogIsWrittenReadAndCleared()
    {
        Assert.Equal(string.Empty, _log.Read());

        _log.Write("reconnect_failed", "S: \\\\srv\\share\nAccess denied.");
        _log.Write("log", "second");

        string[] lines = _log.Read().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        Assert.Contains("reconnect_failed", lines[0]);
        Assert.EndsWith("Access denied.", lines[0]);
        Assert.Equal(_log.Read(), File.ReadAllText(_log.Path));

        _log.Clear();
        Assert.Equal(string.Empty, _log.Read());
    }

    [Fact]
    public void WritesFromWorkerThreadsAreAllKept()
    {
        Parallel.For(0, 200, i => _log.Write("worker", "entry " + i));

        Assert.Equal(200, _log.Read().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Length);
    }
}
