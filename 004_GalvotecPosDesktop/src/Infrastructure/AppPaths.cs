using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>
/// Local-disk locations for the terminal's own files, under the per-user local-app-data root.
/// </summary>
public static class AppPaths
{
    private static string? _root;

    /// <summary>
    /// The app-data root every other property here is derived from. The setter overrides it.
    /// </summary>
    public static string Root
    {
        // Computed on first read; setting Root before that skips the default, and derived paths
        // always follow the current value.
        get => _root ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galvotec", "Pos");
        set => _root = value;
    }

    public static string Settings => Path.Combine(Root, AppDataRoot.SettingsFileName);
    public static string DeviceCredentials => Path.Combine(Root, AppDataRoot.DeviceCredentialsFileName);
    public static string CacheDirectory => Path.Combine(Root, AppDataRoot.CacheDirectoryName);
    public static string MenuCache => Path.Combine(CacheDirectory, AppDataRoot.MenuCacheFileName);

    public static string LogDirectory => Path.Combine(Root, AppDataRoot.LogsDirectoryName);

    /// <summary>
    /// Ensures the parent directory of the given file exists.
    /// </summary>
    public static void EnsureDirectory(string filePath)
    {
        var dir = Path.GetDirectoryName(filePath);
        // A bare file name has no directory part, so nothing is created.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    /// <summary>
    /// Writes to a temp file beside the target, then moves it over the target, so callers
    /// never leave a half-written file behind.
    /// </summary>
    public static async Task WriteAtomicAsync(string path, Func<Stream, Task> write, CancellationToken ct = default)
    {
        EnsureDirectory(path);
        // A fixed temp name means two concurrent writes to one path collide; FileShare.None makes
        // the second open fail.
        var tmpPath = path + ".tmp";
        await using (var tmp = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, 16 * 1024, useAsync: true))
        {
            await write(tmp).ConfigureAwait(false);
            // Flushes before the stream is disposed so the move never sees unwritten bytes; the
            // token applies only here, not to the write delegate.
            await tmp.FlushAsync(ct).ConfigureAwait(false);
        }
        // Replaces an existing target in one move; a crash before this line leaves only the ".tmp"
        // file, and the next write recreates it.
        File.Move(tmpPath, path, overwrite: true);
    }
}
