/*
 * Log sink with two implementations. One appends timestamped, level-tagged lines to a file per
 * local day and can echo them to the console; the other collects lines in an in-memory list.
 */
namespace Galvotec.Update;

public interface IUpdateLog
{
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? ex = null);
}

// Daily file log.
public sealed class FileUpdateLog(string directory, bool echoConsole = true) : IUpdateLog
{
    private readonly string _directory = directory;
    private readonly bool _echoConsole = echoConsole;
    private readonly object _gate = new();

    public void Info(string message) => Write("INF", message);
    public void Warn(string message) => Write("WRN", message);
    /// <summary>
    /// Only the exception's type name and message are recorded, not its stack trace.
    /// </summary>
    public void Error(string message, Exception? ex = null) =>
        Write("ERR", ex is null ? message : $"{message} ({ex.GetType().Name}: {ex.Message})");

    private void Write(string level, string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {message}";
        // The console echo runs outside the lock, so under concurrent callers console order can
        // differ from file order.
        if (_echoConsole)
        {
            Console.WriteLine(line);
        }

        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(_directory);
                // The file name uses the local date at write time, so logging after midnight
                // starts a new file.
                File.AppendAllText(Path.Combine(_directory, $"updater-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Log IO loss must not hide installer/upgrade outcome.
            }
        }
    }
}

// Memory-only log.
public sealed class MemoryUpdateLog : IUpdateLog
{
    public List<string> Lines { get; } = [];

    public void Info(string message)
    {
        // The list itself is the lock object, so code reading Lines while other threads log needs
        // to lock it too.
        lock (Lines) Lines.Add("INF " + message);
    }

    public void Warn(string message)
    {
        lock (Lines) Lines.Add("WRN " + message);
    }

    public void Error(string message, Exception? ex = null)
    {
        lock (Lines) Lines.Add("ERR " + message + (ex is null ? "" : " " + ex.Message));
    }
}
