/*
 * Builds sorted inventories of a directory tree (relative path, size, SHA-256) and checks a
 * directory against such an inventory. Scan feeds both VerifyExact and the package builder, and
 * IsPreserved keeps root-level environment files out of every list and comparison.
 */
namespace Galvotec.Update;

public static class FileTree
{
    // Top-level files never scanned or compared (operator environment).
    public static readonly IReadOnlyList<string> PreservedFileNames =
        ["appsettings.Production.json", "appsettings.Local.json"];

    public static List<UpdateFileEntry> Scan(string root)
    {
        root = Path.GetFullPath(root);
        var list = new List<UpdateFileEntry>();
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            // Separators are normalised to '/' on every platform, so inventories built on one OS
            // compare with scans made on another.
            var relative = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
            if (IsPreserved(relative))
            {
                continue;
            }
            list.Add(new UpdateFileEntry(relative, new FileInfo(file).Length, Hex.Sha256File(file)));
        }
        // A case-insensitive ordinal sort gives an order that does not depend on how the
        // filesystem enumerates files.
        list.Sort(static (a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    /// <summary>
    /// Only root-level names match, e.g. "appsettings.Local.json" is skipped but
    /// "cfg/appsettings.Local.json" is kept.
    /// </summary>
    public static bool IsPreserved(string relativePath) =>
        !relativePath.Contains('/') &&
        PreservedFileNames.Contains(relativePath, StringComparer.OrdinalIgnoreCase);

    // Target directory must exactly match list. Extra or missing file => failure.
    public static void VerifyExact(string root, IReadOnlyList<UpdateFileEntry> expected)
    {
        var atDisk = Scan(root).ToDictionary(e => e.Path, StringComparer.OrdinalIgnoreCase);
        foreach (var entry in expected)
        {
            // Remove both looks up and consumes the entry, so whatever is left after the loop
            // exists on disk but not in the list. A path listed twice fails as missing on its
            // second occurrence.
            if (!atDisk.Remove(entry.Path, out var actual))
            {
                throw new UpdateRejectedException("bad_files", $"Eksik dosya: {entry.Path}");
            }
            if (actual.Size != entry.Size || !string.Equals(actual.Sha256, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateRejectedException("hash_mismatch", $"Dosya özeti tutmuyor: {entry.Path}");
            }
        }
        if (atDisk.Count > 0)
        {
            throw new UpdateRejectedException("bad_files", $"Listede olmayan dosya: {atDisk.First().Key}");
        }
    }
}
