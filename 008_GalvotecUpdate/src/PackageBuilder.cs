/*
 * Creates update zip archives from a directory: full packages hold every scanned file, and delta
 * packages hold only files new or changed against a base inventory. Both scan with FileTree, then
 * Write copies the chosen files into a fresh archive under their relative paths.
 */
using System.IO.Compression;

namespace Galvotec.Update;

public static class PackageBuilder
{
    // Full package = all files of src (except preserved environment files).
    public static List<UpdateFileEntry> BuildFull(string sourceDir, string outZip)
    {
        var files = FileTree.Scan(sourceDir);
        Write(sourceDir, files, outZip);
        return files;
    }

    // Delta package = files added or changed since base; returns the full target tree
    // scan and the changed count. Files identical to base are omitted.
    public static (List<UpdateFileEntry> TargetFiles, int ChangedFiles) BuildDelta(
        string targetDir, IReadOnlyList<UpdateFileEntry> baseFiles, string outZip)
    {
        var targetFiles = FileTree.Scan(targetDir);
        var baseMap = baseFiles.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        // Changes are detected by hash alone, e.g. base {a:h1, b:h2} and target {a:h1, b:h3, c:h4}
        // yield b and c, a count of 2. Files deleted since base are absent from the zip and show
        // up only through the returned target list.
        var changed = targetFiles
            .Where(t => !baseMap.TryGetValue(t.Path, out var b) || !string.Equals(b.Sha256, t.Sha256, StringComparison.OrdinalIgnoreCase))
            .ToList();
        Write(targetDir, changed, outZip);
        return (targetFiles, changed.Count);
    }

    private static void Write(string sourceDir, IReadOnlyList<UpdateFileEntry> files, string outZip)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outZip))!);
        // Create mode will not open an existing file, so any old archive is removed first.
        if (File.Exists(outZip))
        {
            File.Delete(outZip);
        }

        using var zip = ZipFile.Open(outZip, ZipArchiveMode.Create);
        foreach (var entry in files)
        {
            var archiveEntry = zip.CreateEntry(entry.Path, CompressionLevel.Optimal);
            // A fixed timestamp makes entry times independent of the source files' modification
            // times.
            archiveEntry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var input = File.OpenRead(SafePath.Combine(sourceDir, entry.Path));
            using var output = archiveEntry.Open();
            input.CopyTo(output);
        }
    }
}
