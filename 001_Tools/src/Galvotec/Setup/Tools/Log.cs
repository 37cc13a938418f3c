namespace Galvotec.Setup.Tools;

/// <summary>
/// Kurulum aracının günlüğü: her satır konsola ve --log-dir altındaki günlük dosyasına
/// (setup-tools-yyyyMMdd.log) yazılır.
/// </summary>
public sealed class Log : IDisposable
{
    private readonly object _gate = new();
    private readonly StreamWriter? _file;

    public Log(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            _file = new StreamWriter(new FileStream(
                Path.Combine(directory, $"setup-tools-{DateTime.Now:yyyyMMdd}.log"),
                FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A user without rights on the log folder (seed-user runs unelevated) still gets the
            // console output.
            Console.Error.WriteLine($"Günlük dosyası açılamadı ({directory}): {ex.Message}");
        }
    }

    public void Info(string message) => Write("INF", message);

    public void Ok(string message) => Write("OK ", message);

    public void Warn(string message) => Write("WRN", message);

    public void Err(string message) => Write("ERR", message);

    private void Write(string level, string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {message}";
        // Child process output arrives on thread-pool threads (RunProcess), so lines are serialized.
        lock (_gate)
        {
            (level == "ERR" ? Console.Error : Console.Out).WriteLine(line);
            try
            {
                _file?.WriteLine(line);
            }
            catch (IOException)
            {
                // Losing the file copy must not hide the command's outcome.
            }
        }
    }

    public void Dispose() => _file?.Dispose();
}
