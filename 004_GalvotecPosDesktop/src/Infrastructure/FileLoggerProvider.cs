/*
 * Sends log lines to daily files through a bounded in-memory queue, so logging calls never wait on
 * disk. Each category gets a cached Logger that formats a line with a timestamp, level tag and
 * short category name, then queues it. A single background pump takes everything queued, writes it
 * in one append, then waits for more. At startup the pump deletes log files older than 14 days. A
 * day's file that has passed 10 MiB rolls over to a numbered file.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Infrastructure;

public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _directory;
    private readonly LogLevel _min;
    /// <summary>
    /// Holds up to 10,000 lines. When full, the oldest line is dropped so writing never blocks, and
    /// PumpAsync is the only reader.
    /// </summary>
    private readonly System.Threading.Channels.Channel<string> _channel =
        System.Threading.Channels.Channel.CreateBounded<string>(new System.Threading.Channels.BoundedChannelOptions(10_000)
        {
            FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
    private readonly ConcurrentDictionary<string, Logger> _loggers = new();
    private readonly Task _pump;
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes.
    /// </summary>
    private const long MaxBytes = 10 * 1024 * 1024;

    public FileLoggerProvider(string directory, LogLevel minLevel = LogLevel.Information)
    {
        _directory = directory;
        _min = minLevel;
        _pump = Task.Run(PumpAsync);
    }

    /// <summary>
    /// "A.B.IdleMonitor" is tagged as "IdleMonitor", but the logger is cached under the full name,
    /// so two namespaces with the same class name share a tag.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => _loggers.GetOrAdd(categoryName, c => new Logger(this, Short(c)));
    internal bool Enabled(LogLevel level) => level >= _min && level != LogLevel.None;
    /// <summary>
    /// The result is ignored: once Dispose has completed the writer, new lines are silently
    /// dropped.
    /// </summary>
    internal void Enqueue(string line) => _channel.Writer.TryWrite(line);

    private static string Short(string category)
    {
        var dot = category.LastIndexOf('.');
        return dot < 0 ? category : category[(dot + 1)..];
    }

    private async Task PumpAsync()
    {
        // Setup failures are swallowed, so the pump still runs, and failed appends are dropped as
        // well.
        try { Directory.CreateDirectory(_directory); Rotate(); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        var batch = new StringBuilder();
        // Returns false only after the channel is completed and drained, which ends the pump.
        while (await _channel.Reader.WaitToReadAsync().ConfigureAwait(false))
        {
            batch.Clear();
            while (_channel.Reader.TryRead(out var line)) batch.AppendLine(line);
            try { await File.AppendAllTextAsync(CurrentFile(), batch.ToString(), Encoding.UTF8).ConfigureAwait(false); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private string CurrentFile()
    {
        var day = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var path = Path.Combine(_directory, "desktop-" + day + ".log");
        // For example, if desktop-DAY.log is over the limit the path becomes desktop-DAY.1.log,
        // then .2 and so on. The check runs before each append, so a file can exceed the limit by
        // one batch.
        for (var i = 1; File.Exists(path) && new FileInfo(path).Length > MaxBytes; i++)
            path = Path.Combine(_directory, $"desktop-{day}.{i}.log");
        return path;
    }

    private void Rotate()
    {
        // The age is measured from each file's last write time against local time.
        var cutoff = DateTime.Now.AddDays(-14);
        foreach (var f in Directory.EnumerateFiles(_directory, "desktop-*.log"))
            if (File.GetLastWriteTime(f) < cutoff) File.Delete(f);
    }

    public void Dispose()
    {
        _channel.Writer.TryComplete();
        // Gives the pump up to two seconds to write what is left; lines still queued after that
        // may never reach disk.
        try { _pump.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }

    private sealed class Logger : ILogger
    {
        private readonly FileLoggerProvider _owner;
        private readonly string _category;
        public Logger(FileLoggerProvider owner, string category) { _owner = owner; _category = category; }
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => _owner.Enabled(logLevel);
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {Tag(logLevel)} [{_category}] {formatter(state, exception)}";
            // Exception.ToString adds the type, message and stack trace on the lines that follow.
            if (exception is not null) line += Environment.NewLine + exception;
            _owner.Enqueue(line);
        }
        /// <summary>
        /// The default of three spaces keeps the columns aligned for any level without a named tag.
        /// </summary>
        private static string Tag(LogLevel l) => l switch
        {
            LogLevel.Trace => "TRC", LogLevel.Debug => "DBG", LogLevel.Information => "INF",
            LogLevel.Warning => "WRN", LogLevel.Error => "ERR", LogLevel.Critical => "CRT", _ => "   ",
        };
    }
}
