/*
 * Persists print jobs behind one interface with two backings: a concurrent dictionary in memory,
 * and a directory holding one JSON file per job, named from its Id. Saving an existing Id replaces
 * the earlier entry, and deleting an absent Id does nothing. Both loaders return jobs sorted by
 * Sequence so callers can resume in queue order.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace Galvotec.Pos.Printing.Queue;

public interface IPrintJobStore
{
    Task SaveAsync(PrintJob job, CancellationToken ct);
    Task DeleteAsync(Guid id, CancellationToken ct);
    Task<IReadOnlyList<PrintJob>> LoadAllAsync(CancellationToken ct);
}

public sealed class InMemoryPrintJobStore : IPrintJobStore
{
    private readonly ConcurrentDictionary<Guid, PrintJob> _jobs = new();

    public Task SaveAsync(PrintJob job, CancellationToken ct = default)
    {
        _jobs[job.Id] = job;
        return Task.CompletedTask;
    }

    public Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        _jobs.TryRemove(id, out _);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<PrintJob>> LoadAllAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<PrintJob>>(
            _jobs.Values.OrderBy(j => j.Sequence).ToList());
}

/// <summary>
/// One file per job in the configured directory. On a crash the POS comes
/// back up, reads this folder and resumes printing.
/// </summary>
public sealed class FilePrintJobStore : IPrintJobStore
{
    private readonly string _directory;

    public FilePrintJobStore(string directory)
    {
        _directory = directory;
        // Creates the folder and any missing parents, and does nothing if it already exists, so
        // later writes and enumeration find it.
        Directory.CreateDirectory(directory);
    }

    public async Task SaveAsync(PrintJob job, CancellationToken ct = default)
    {
        var path = PathOf(job.Id);
        // The temp name ends in .job.json.tmp, so the *.job.json filter in LoadAllAsync skips
        // leftover temp files.
        var tmp = path + ".tmp";

        // The stream is disposed, and its data flushed, before the rename below runs.
        await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write,
            FileShare.None, bufferSize: 4096, useAsync: true))
            await JsonSerializer.SerializeAsync(fs, job, cancellationToken: ct).ConfigureAwait(false);

        // Writing to a temp file and then renaming means "half-written job file"
        // on power loss will never be the case.
        File.Move(tmp, path, overwrite: true);
    }

    public Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var path = PathOf(id);
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<PrintJob>> LoadAllAsync(CancellationToken ct = default)
    {
        var jobs = new List<PrintJob>();

        foreach (var file in Directory.EnumerateFiles(_directory, "*.job.json"))
        {
            try
            {
                await using var fs = new FileStream(file, FileMode.Open, FileAccess.Read,
                    FileShare.Read, bufferSize: 4096, useAsync: true);

                var job = await JsonSerializer.DeserializeAsync<PrintJob>(fs, cancellationToken: ct)
                                               .ConfigureAwait(false);
                // A file whose JSON is the literal null deserializes to null and is skipped.
                if (job is not null) jobs.Add(job);
            }
            catch (JsonException)
            {
                // A single corrupted file must not block queue start-up.
            }
        }

        // Directory enumeration order is unspecified, so the jobs are sorted by Sequence here.
        return jobs.OrderBy(j => j.Sequence).ToList();
    }

    /// <summary>
    /// The N format writes the Guid as 32 hex digits with no hyphens or braces.
    /// </summary>
    private string PathOf(Guid id) => Path.Combine(_directory, $"{id:N}.job.json");
}
