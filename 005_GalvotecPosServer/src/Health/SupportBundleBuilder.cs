using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Galvotec.Pos.Server.Health;

/// <summary>
/// Destek paketi: sağlık ölçümü, hata imzaları, kendini onarma günlüğü ve son log dosyalarının
/// sonu — tek bir zip olarak, istek anında üretilir. Log satırları <see cref="PiiMasker"/>'dan
/// geçer; diske hiçbir şey yazılmaz.
/// </summary>
public sealed class SupportBundleBuilder(
    HealthSnapshotBuilder snapshots, HealthCounters counters, SelfHealJournal journal, HealthPaths paths, TimeProvider time)
{
    /// <summary>The newest log files taken, and the tail of each.</summary>
    private const int LogFiles = 3;
    private const int LogTailLines = 2000;

    public async Task<(byte[] Zip, string FileName)> BuildAsync(CancellationToken ct)
    {
        var report = await snapshots.BuildAsync(ct);
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            Add(zip, "health.json", JsonSerializer.Serialize(report, PosJson.Options));
            Add(zip, "error-signatures.json", JsonSerializer.Serialize(counters.Signatures.Top(ErrorSignatureBook.Capacity), PosJson.Options));
            Add(zip, "self-heal.json", JsonSerializer.Serialize(journal.Recent(100), PosJson.Options));
            foreach (var file in NewestLogs())
            {
                ct.ThrowIfCancellationRequested();
                Add(zip, "logs/" + Path.GetFileName(file), string.Join('\n', Tail(file).Select(PiiMasker.Mask)));
            }
        }
        var fileName = $"galvotec-support-{time.GetUtcNow():yyyyMMdd-HHmmss}.zip";
        return (buffer.ToArray(), fileName);
    }

    private IEnumerable<string> NewestLogs() => Directory.Exists(paths.LogsDirectory)
        ? new DirectoryInfo(paths.LogsDirectory).EnumerateFiles("*.log")
            .OrderByDescending(f => f.LastWriteTimeUtc).Take(LogFiles).Select(f => f.FullName)
        : [];

    /// <summary>The log is still being written, so it is opened for shared reading.</summary>
    private static IEnumerable<string> Tail(string file)
    {
        try
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var lines = new Queue<string>();
            while (reader.ReadLine() is { } line)
            {
                lines.Enqueue(line);
                if (lines.Count > LogTailLines) lines.Dequeue();
            }
            return lines;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [$"(okunamadı: {ex.GetType().Name})"];
        }
    }

    private static void Add(ZipArchive zip, string name, string content)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        writer.Write(content);
    }
}
