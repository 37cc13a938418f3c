/*
 * Builds and restores an encrypted ZIP copy of the top-level files under three data-directory
 * roots, kept next to each database backup. CreateAsync lists the files, hashes their names, sizes
 * and write times, and compares that hash with a state file in the backup directory so an
 * unchanged set under the same key reuses the last archive. Otherwise it writes a plain ZIP to a
 * temporary file, passes it through the caller's encrypt delegate into a .partial file and renames
 * that onto the final name. Apply does the reverse on a ZIP that is already plain: it stages and
 * checks every entry first, then deletes and replaces the live files. The static name helpers let
 * callers match archives to database backups and choose which archives to prune.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Server.Integration.Delivery;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// DB yedegine eslik eden dosya yedegi: <see cref="Roots"/> altindaki dosyalar
/// sifreli bir ZIP arsivine yazilir. Her DB yedegi
/// Kod16Pos-...-dosyalar.k16files arsivi alir
/// (NameFor). Geri yukleme en yakin DOSYALAR arsivini secer (Resolve).
///
/// GERI ALMA GUVENLIGI: Cikartma once gecici dizine, sonra tek tek dosya tasima
/// (kok/ad dogrulanir).
/// </summary>
public sealed partial class BackupFilesService
{
    /// <summary>
    /// Suffix of every archive name; Scan filters on it and NameFor appends it.
    /// </summary>
    public const string Extension = ".k16files";

    /// <summary>
    /// Stored in the backup directory, not the data directory, so it is not itself part of any
    /// archive.
    /// </summary>
    public const string StateFileName = "files-state.json";

    /// <summary>
    /// Written last into each archive and skipped by Apply; it cannot collide with a data entry
    /// because those always start with a root name and a slash.
    /// </summary>
    private const string ManifestEntry = "manifest.json";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; the same options
    /// serve both the state file and the manifest.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions ManifestReadOptions = new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web){WriteIndented = false};

    /// <summary>Yedege alinan kokler (veri dizinine gore).</summary>
    public static readonly string[] Roots = new[] { "Uploads", "Updates", "FiscalQueue" };

    /// <summary>
    /// Data directory whose Roots subfolders are archived and restored; Apply also creates its
    /// staging folder here.
    /// </summary>
    private readonly string _sourceRoot;

    /// <summary>
    /// Folder that receives the archives and the state file.
    /// </summary>
    private readonly string _backupRoot;

    private readonly ILogger<BackupFilesService> _logger;

    public BackupFilesService(DataDirectory data, BackupDirectory backups, ILogger<BackupFilesService> logger)
    {
        this._sourceRoot = data.Path;
        this._backupRoot = backups.Path;
        this._logger = logger;
    }

    /// <summary>
    /// Accepts only an eight-digit and six-digit timestamp, one of four kinds and a single key
    /// letter m, p or u; any other name yields no match.
    /// </summary>
    [GeneratedRegex("^Kod16Pos-(?<ts>\\d{8}-\\d{6})-(?<kind>manual|scheduled|eod|prerestore)-(?<key>[mpu])-dosyalar\\.k16files$")]
    private static partial Regex ArchiveIdRegex();

    /// <summary>DB yedegi dosya adindan turetilen arsiv adi.</summary>
    public static string NameFor(string databaseBackupFileName) { return System.IO.Path.GetFileNameWithoutExtension(databaseBackupFileName) + "-dosyalar" + Extension; }

    /// <summary>
    /// Arsiv adindan damgayi (+tur/anahtar) ayristir; tanimadigi ad null.
    /// </summary>
    public static (Galvotec.Pos.Contracts.Backup.BackupKind Kind, BackupKeyKind Key, DateTime Stamp)? ParseName(string fileName)
    {
        // Names that do not fit the pattern return null, so foreign files in the backup folder are
        // ignored.
        var match = ArchiveIdRegex().Match(fileName);
        if (!match.Success)
        {
            return null;
        }

        // The regex only checks digits, so a name with digits that form no real date, such as
        // month 13, throws FormatException here instead of returning null.
        var stamp = DateTime.ParseExact(match.Groups["ts"].Value, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // The regex already limits the group to four words, so the default arm is reached only by
        // "manual".
        var kind = match.Groups["kind"].Value switch
        {
            "scheduled" => Galvotec.Pos.Contracts.Backup.BackupKind.Scheduled,
            "eod" => Galvotec.Pos.Contracts.Backup.BackupKind.EndOfDay,
            "prerestore" => Galvotec.Pos.Contracts.Backup.BackupKind.PreRestore,
            _ => Galvotec.Pos.Contracts.Backup.BackupKind.Manual
        };

        // "u" falls through to Password by the default arm.
        var key = match.Groups["key"].Value switch { "m" => BackupKeyKind.Machine, "p" => BackupKeyKind.Passphrase, _ => BackupKeyKind.Password };

        return (kind, key, stamp);
    }

    /// <summary>Arsiv dosyalari, ad + damga + anahtar turuyle.</summary>
    public static IEnumerable<(FileInfo File, Galvotec.Pos.Contracts.Backup.BackupKind Kind, BackupKeyKind Key, DateTime Stamp)> Scan(string directory)
    {
        // A blank or missing folder yields an empty sequence rather than an exception.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            yield break;
        }

        foreach (var file in new DirectoryInfo(directory).EnumerateFiles("*" + Extension))
        {
            // Files with the extension but a name outside the pattern are skipped.
            if (ParseName(file.Name) is { } parsed)
            {
                yield return (file, parsed.Kind, parsed.Key, parsed.Stamp);
            }
        }
    }

    /// <summary>
    /// Bir DB yedegi icin arsivi bul: once tam ad; yoksa damgasi DB damgasindan
    /// buyuk olmayan en yeni arsiv (esitlikte ada gore, her zaman ayni sonuc).
    /// </summary>
    public static string Resolve(string databaseBackupFileName, DateTime databaseStamp, IEnumerable<(string FileName, DateTime Stamp)> archives)
    {
        // Materialised once because the sequence is searched up to three times.
        var list = archives.ToList();
        var exact = NameFor(databaseBackupFileName);
        // Case-insensitive, so an archive whose name differs from the computed one only in letter
        // case still counts as exact.
        if (list.Any(a => string.Equals(a.FileName, exact, StringComparison.OrdinalIgnoreCase)))
        {
            return list.First(a => string.Equals(a.FileName, exact, StringComparison.OrdinalIgnoreCase)).FileName;
        }

        // Fallback: newest archive not later than the database stamp; ties go to the ordinally
        // larger name. With archives at T-2h, T-1h and T+1h and a database stamp T, T-1h is
        // chosen; with only T+1h the result is null.
        return list.Where(a => a.Stamp <= databaseStamp).OrderByDescending(a => a.Stamp).ThenByDescending(a => a.FileName, StringComparer.Ordinal).Select(a => a.FileName).FirstOrDefault();
    }

    /// <summary>
    /// Tutulan DB yedeklerine eslesen arsivler ve en yeni arsiv korunur;
    /// kalan arsivlerin adlari silinecekler olarak doner.
    /// </summary>
    public static IReadOnlyList<string> RetentionDeletes(IEnumerable<(string DatabaseFileName, DateTime Stamp)> keptDatabaseBackups, IEnumerable<(string FileName, DateTime Stamp)> archives)
    {
        // Passed to Resolve as a list so each kept backup searches the same materialised archives.
        var list = archives.ToList();
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var db in keptDatabaseBackups)
        {
            // Kept backups that resolve to no archive add nothing.
            if (Resolve(db.DatabaseFileName, db.Stamp, list) is { } chosen)
            {
                keep.Add(chosen);
            }
        }

        // The newest archive is always kept, even when no kept backup points at it. Example:
        // archives A, B, C in time order and one kept backup resolving to A keeps A and C and
        // returns B.
        if (list.Count > 0)
        {
            keep.Add(list.OrderByDescending(a => a.Stamp).ThenByDescending(a => a.FileName, StringComparer.Ordinal).First().FileName);
        }

        // An empty archive list returns an empty list.
        return list.Where(a => !keep.Contains(a.FileName)).Select(a => a.FileName).ToList();
    }

    /// <summary>
    /// Yedege alinmayan dosyalar: gecici ve yarim yazilmis dosyalar ile guncelleme kokundeki calisma dosyalari.
    /// </summary>
    private static bool IsExcluded(string root, string fileName) { return fileName.EndsWith(".tmp", System.StringComparison.OrdinalIgnoreCase) || fileName.EndsWith(".partial", System.StringComparison.OrdinalIgnoreCase) || root == "Updates" && fileName.StartsWith("staging", System.StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// Koklerin ust duzeyindeki tasinacak tum dosyalar, giris adina gore sirali.
    /// </summary>
    public IReadOnlyList<BackupFilesService.SourceFile> Enumerate()
    {
        // Only files directly in each root are collected; subfolders are neither archived nor
        // touched by Apply.
        var collected = new List<BackupFilesService.SourceFile>();
        foreach (var root in Roots)
        {
            // Maps any forward slash in a root name to the platform separator; the current roots
            // contain none, so this is the plain folder name.
            var rootPath = Path.Combine(_sourceRoot, root.Replace('/', Path.DirectorySeparatorChar));
            // A missing root adds nothing.
            if (!Directory.Exists(rootPath))
            {
                continue;
            }

            foreach (var file in new DirectoryInfo(rootPath).EnumerateFiles("*", SearchOption.TopDirectoryOnly))
            {
                // Temporary, partial and update staging files are left out here and also spared
                // from deletion in Apply.
                if (IsExcluded(root, file.Name))
                {
                    continue;
                }

                // Entry names always use a forward slash, which Apply's prefix check expects.
                collected.Add(new SourceFile($"{root}/{file.Name}", file));
            }
        }

        // Sira determinizm icin: ayni dosyalarda digest'in ayni ciktigi garanti.
        return collected.OrderBy(s => s.Entry, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Goreli ad + boyut + yazma zamani uzerinden SHA-256 ozeti.
    /// </summary>
    public static string Digest(IEnumerable<BackupFilesService.SourceFile> files)
    {
        // Builds one line per file as "entry|length|ticks"; the ordinal sort in Enumerate keeps
        // the text stable for the same set.
        var builder = new StringBuilder();
        foreach (var file in files)
        {
            // File contents are not read, so a change that keeps both size and UTC write time
            // yields the same digest.
            builder.Append(file.Entry).Append('|').Append(file.File.Length).Append('|').Append(file.File.LastWriteTimeUtc.Ticks).Append('\n');
        }

        // SHA-256 gives 32 bytes, rendered as 64 upper-case hex characters.
        return Convert.ToHexString(global::System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    /// <summary>
    /// A missing file, unreadable file, invalid JSON or a JSON null all give an empty state, which
    /// only forces a fresh archive.
    /// </summary>
    public BackupFilesService.FilesState LoadState()
    {
        try
        {
            var path = Path.Combine(_backupRoot, StateFileName);
            return File.Exists(path) ? JsonSerializer.Deserialize<BackupFilesService.FilesState>(File.ReadAllText(path), ManifestReadOptions) ?? new BackupFilesService.FilesState() : new BackupFilesService.FilesState();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new BackupFilesService.FilesState();
        }
    }

    /// <summary>
    /// A write failure is logged and swallowed; the older state on disk then stays in use for the
    /// next comparison.
    /// </summary>
    public void SaveState(BackupFilesService.FilesState state)
    {
        try
        {
            Directory.CreateDirectory(_backupRoot);
            File.WriteAllText(Path.Combine(_backupRoot, StateFileName), JsonSerializer.Serialize(state, ManifestReadOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            this._logger.LogWarning(ex, "Dosya yedegi durum dosyasi yazilamadi.");
        }
    }

    /// <summary>
    /// Dosyalari ZIP'leyip sifreler. Dosyalar ve anahtar son yedektekiyle ayniysa
    /// ve o arsiv hala duruyorsa yeni arsiv yazilmaz, mevcut arsiv doner.
    /// </summary>
    public async global::System.Threading.Tasks.Task<BackupFilesResult?> CreateAsync(string databaseBackupFileName, string keyId, Func<Stream, Stream, CancellationToken, Task> encrypt, CancellationToken ct)
    {
        // Nothing to archive returns null without touching the state file.
        var sources = Enumerate();
        if (sources.Count == 0)
        {
            return null;
        }

        var digest = Digest(sources);
        var previous = LoadState();
        // Reuse needs the same digest, the same non-null key id and the previous archive still on
        // disk; the final true marks the result as reused.
        if (keyId is not null && previous.Digest == digest && previous.KeyId == keyId && previous.ArchiveName is { } previousName && File.Exists(Path.Combine(_backupRoot, previousName)))
        {
            return new BackupFilesResult(previousName, new FileInfo(Path.Combine(_backupRoot, previousName)).Length, sources.Count, true);
        }

        Directory.CreateDirectory(_backupRoot);
        var name = BackupFilesService.NameFor(databaseBackupFileName);
        var target = Path.Combine(_backupRoot, name);
        // Random name with CreateNew, so two runs never share a temporary ZIP.
        var plain = Path.Combine(_backupRoot, $"tmp-{Guid.NewGuid():N}.zip");
        var partial = target + ".partial";
        var count = 0;
        try
        {
            // The ZIP is disposed before the stream closes (leaveOpen), which writes its central
            // directory; only after both blocks end is the file complete and reopened for
            // encryption.
            await using (var zipStream = new FileStream(plain, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, useAsync: true))
            {
                using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: true))
                {
                    var listed = new List<object>();
                    foreach (var source in sources)
                    {
                        try
                        {
                            // A source that vanished after enumeration is silently skipped and not
                            // counted; other errors abort the whole archive.
                            await using var inStream = new FileStream(source.File.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, useAsync: true);
                            var entry = zip.CreateEntry(source.Entry, CompressionLevel.Fastest);
                            // Stamps the entry with the file's UTC write time.
                            entry.LastWriteTime = new DateTimeOffset(source.File.LastWriteTimeUtc, TimeSpan.Zero);
                            await using var outStream = entry.Open();
                            await inStream.CopyToAsync(outStream, ct);
                            // Serialized as entry and length pairs in the manifest because of the
                            // camelCase options.
                            listed.Add(new { source.Entry, source.File.Length });
                            count++;
                        }
                        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
                        {
                        }
                    }

                    var manifest = zip.CreateEntry(ManifestEntry, CompressionLevel.Fastest);
                    await using var mStream = manifest.Open();
                    // Format marker, creation time and the files actually written.
                    await mStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new { Format = "k16files/1", CreatedAt = DateTimeOffset.UtcNow, Files = listed }, ManifestReadOptions), ct);
                }
            }

            // Sifre: kaynak ZIP'i (dispose edildi, artik ozgur), sifreli hedefe aktar; sonra atomik adlandir.
            await using (var input = File.OpenRead(plain))
            await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
            {
                // The delegate reads the plain ZIP and writes the encrypted bytes; its format and
                // key handling are its own.
                await encrypt(input, output, ct);
            }

            // Encrypted output appears under the final name only after it is complete, replacing
            // an archive of the same name.
            File.Move(partial, target, overwrite: true);
        }
        finally
        {
            // Duz ZIP ASLA diskte kalmaz, basarida da hatada da.
            TryDelete(plain);
            // After a successful move the partial file no longer exists, so this only matters when
            // encryption or the move failed.
            TryDelete(partial);
        }

        // A null key id stores an empty state, so the next run cannot reuse this archive.
        var state = keyId is not null ? new BackupFilesService.FilesState { Digest = digest, KeyId = keyId, ArchiveName = name } : new BackupFilesService.FilesState();
        SaveState(state);
        // Count reflects files actually written, which may be fewer than enumerated.
        return new BackupFilesResult(name, new FileInfo(target).Length, count, false);
    }

    // ---------------------------------------------------------------- GERI: GUVENLI DOSYA GERI YUKLEMESI

    /// <summary>
    /// Duz ZIP'i once gecici dizine cikartir (yalniz bilinen kok altindaki duz adlar),
    /// sonra her kokte arsivde olmayan dosyalari siler ve cikartilanlari yerine tasir.
    /// </summary>
    public RestoreFilesResult Apply(string plainZipPath)
    {
        var warnings = new List<string>();
        // Random folder per call, removed in the finally block whatever the outcome.
        var staging = Path.Combine(_sourceRoot, $"restore-files-{Guid.NewGuid():N}");
        try
        {
            // Staged files grouped by root, each with its bare name and staged path.
            var staged = new Dictionary<string, List<(string Name, string Path)>>(StringComparer.Ordinal);
            using (var zip = ZipFile.OpenRead(plainZipPath))
            {
                foreach (var entry in zip.Entries)
                {
                    // Directory entries and the manifest carry no data to restore.
                    if (entry.FullName.EndsWith('/') || entry.FullName == ManifestEntry)
                    {
                        continue;
                    }

                    // Sadece bilinen kok altindaki duz adlar alinir; digerleri arsivi gecersiz kilar.
                    var root = Roots.FirstOrDefault(r => entry.FullName.StartsWith(r + "/", StringComparison.Ordinal));
                    var name = root is null ? null : entry.FullName.Substring(root.Length + 1);
                    // Any entry outside a known root, nested, empty or containing ".." throws
                    // here, before any live file has been deleted.
                    if (root is null || name is null || name.Length == 0 || name.Contains('/') || name.Contains('\\') || name.Contains("..") || Path.GetFileName(name) != name)
                    {
                        throw new InvalidDataException("Gecersiz arsiv girisi: " + entry.FullName);
                    }

                    var localDirectory = Path.Combine(staging, root.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(localDirectory);
                    var destination = Path.Combine(localDirectory, name);
                    // Overwrite allows a repeated entry name to replace its staged copy.
                    entry.ExtractToFile(destination, true);
                    if (!staged.TryGetValue(root, out var list))
                    {
                        staged[root] = list = new List<(string Name, string Path)>();
                    }

                    list.Add((name, destination));
                }
            }

            var restored = 0;
            foreach (var root in Roots)
            {
                var directory = Path.Combine(_sourceRoot, root.Replace('/', Path.DirectorySeparatorChar));
                // A root with no archive entries still goes through deletion, so its live folder
                // is emptied except for excluded files.
                var files = staged.GetValueOrDefault(root) ?? new List<(string Name, string Path)>();
                // Case-insensitive so a live file differing only in letter case from an archived
                // one is not deleted first.
                var names = files.Select(i => i.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (Directory.Exists(directory))
                {
                    foreach (var file in new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.TopDirectoryOnly))
                    {
                        // Excluded working files survive; files also present in the archive are
                        // replaced by the move below.
                        if (IsExcluded(root, file.Name) || names.Contains(file.Name))
                        {
                            continue;
                        }

                        try
                        {
                            // Deletion failures become warnings and do not stop the restore.
                            file.Delete();
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            warnings.Add($"{root}/{file.Name} silinemedi: {ex.Message}");
                        }
                    }
                }

                if (files.Count == 0)
                {
                    continue;
                }

                // Creates the root only when something will be moved into it.
                Directory.CreateDirectory(directory);
                foreach (var (name, source) in files)
                {
                    try
                    {
                        // Overwrites the live file; restored counts only successful moves.
                        File.Move(source, Path.Combine(directory, name), true);
                        restored++;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        warnings.Add($"{root}/{name} tasinamadi: {ex.Message}");
                    }
                }
            }

            return new RestoreFilesResult(restored, warnings);
        }
        finally
        {
            try
            {
                // Cleanup errors are swallowed so they never hide the result or the original
                // exception.
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, recursive: true);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Swallows I/O and permission errors so cleanup in CreateAsync's finally block cannot replace
    /// the exception that is already propagating.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Entry is the "Root/name" archive path; File supplies the size, write time and full path used
    /// by Digest and CreateAsync.
    /// </summary>
    public sealed record SourceFile(string Entry, FileInfo File);

    /// <summary>
    /// Last archive written with a key id; an empty instance means no archive can be reused.
    /// </summary>
    public sealed class FilesState
    {
        public string? Digest { get; set; }

        public string? KeyId { get; set; }

        public string? ArchiveName { get; set; }
    }
}
