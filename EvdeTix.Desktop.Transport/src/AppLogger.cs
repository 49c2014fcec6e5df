namespace EvdeTix.Desktop.Transport;

public enum AppLogLevel
{
    Debug,
    Info,
    Warning,
    Error
}

public sealed record AppLogEntry(DateTimeOffset Timestamp, AppLogLevel Level, string Message);

public interface IAppLogger
{
    void Log(AppLogLevel level, string message);
}

/// <summary>
/// Appends one line per entry to a log file under the user's local application data and raises
/// EntryWritten for each entry. A failed write does not stop the event.
/// </summary>
public sealed class FileAppLogger : IAppLogger
{
    private readonly object _sync = new();

    public FileAppLogger(string? path = null)
    {
        Path = path ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenbeLia", "Assistant", "assistant.log");
    }

    public string Path { get; }

    public event EventHandler<AppLogEntry>? EntryWritten;

    public void Log(AppLogLevel level, string message)
    {
        var entry = new AppLogEntry(DateTimeOffset.Now, level, message);
        try
        {
            lock (_sync)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.AppendAllText(Path, $"{entry.Timestamp:O} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        EntryWritten?.Invoke(this, entry);
    }
}
