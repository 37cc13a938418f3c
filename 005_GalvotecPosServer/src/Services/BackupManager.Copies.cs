/*
 * Manages backup copies. Creation runs under a one-slot semaphore per backup directory and picks
 * one of three encryption keys. Listing merges the local and external directories and matches each
 * file to an archive entry. Export resolution returns the path of a named backup file. Retention
 * is a static function that returns the names to delete.
 */
using System.Collections.Concurrent;
using System.Globalization;

using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Server.Security;

using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Yedekleme kopya yöneticisi: oluştur (şifreli), listele, dışa aktarım için çözümle,
/// eski kopyaları seç.
/// </summary>
public sealed partial class BackupManager
{
    /// <summary>Aynı anda iki yedekleme çalışmasın: kilit yedek dizininin mutlak yoluna göredir.</summary>
    private SemaphoreSlim Gate
    {
        get
        {
            // Using the full path makes different spellings of the same directory share one
            // semaphore.
            var key = Path.GetFullPath(directory);
            return DirectoryGates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        }
    }

    private string GetKey()
    {
        // Gets or creates a 32-byte device key and passes it to EncryptAsync as a Base64 password
        // string.
        return Convert.ToBase64String(keys.GetOrCreate(BackupCrypto.WriteKeyName, 32));
    }

    /// <summary>Master anahtar yoksa cihaz anahtarı kullanılır.</summary>
    private (BackupMasterKey? Master, BackupKeyKind Kind) CurrentMaster()
    {
        var m = keyRing.Current;
        // With no current master key, the backup uses the machine key; otherwise it uses the
        // passphrase-derived master.
        return m is null ? (null, BackupKeyKind.Machine) : (m, BackupKeyKind.Passphrase);
    }

    public async Task<BackupEntryDto> CreateAsync(BackupKind kind, string? password, CancellationToken ct)
    {
        var gate = Gate;
        // A zero timeout fails at once instead of queueing, so a second concurrent backup gets
        // BackupInProgress.
        if (!await gate.WaitAsync(0, ct))
        {
            logger.LogInformation("Backup {Kind} rejected: another backup is already running", kind);
            throw new DomainException(ErrorCodes.BackupInProgress);
        }

        try
        {
            return await CreateCoreAsync(kind, password, ct);
        }
        finally
        {
            // Released in finally, so a failed backup does not leave the directory locked.
            gate.Release();
        }
    }

    private Task<BackupFilesResult> CreateFilesAsync(string databaseFileName, BackupKeyKind keyKind,
        BackupMasterKey? master, string? password, CancellationToken ct)
    {
        // A master key wins if present. Otherwise Passphrase kind encrypts with the given password
        // and Machine kind with the Base64 device key.
        Func<Stream, Stream, CancellationToken, Task> encrypt = master is not null
            ? (input, output, t) => BackupCrypto.EncryptWithMasterKeyAsync(input, output, master, t)
            : (input, output, t) => BackupCrypto.EncryptAsync(input, output,
                keyKind == BackupKeyKind.Passphrase ? password! : GetKey(), t);
        // keyRef records which key decrypts the file: the device key name, or "aak/" plus the
        // master's salt in hex. A plain password gives null.
        var keyRef = keyKind == BackupKeyKind.Machine ? BackupCrypto.WriteKeyName :
            keyKind == BackupKeyKind.Passphrase && master is not null ? "aak/" + Convert.ToHexString(master.Salt) :
            null;
        return files!.CreateAsync(databaseFileName, keyRef, encrypt, ct)!;
    }

    public async Task<IReadOnlyList<BackupEntryDto>> ListAsync(CancellationToken ct)
    {
        var e = await LoadSettingsAsync(ct);
        // Case-insensitive names present in the external directory, used to flag local entries as
        // also copied externally.
        var ext = ScanDirectory(e.ExternalDirectory)
            .Select(x => x.Item1.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var files = ScanDirectory(directory).ToList();

        // Local entries come before external ones, so DistinctBy keeps the local archive data for
        // a duplicated name.
        var archiveIndex = BackupFilesService.Scan(directory).Concat(BackupFilesService.Scan(e.ExternalDirectory))
            .Select(a => (a.Item1.Name, a.Item4))
            .DistinctBy(a => a.Item1, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var list = files
            .Select(x => new BackupEntryDto(x.Item1.Name, x.Item1.Length,
                new DateTimeOffset(x.Item4, time.GetLocalNow().Offset), x.Item2, x.Item3,
                ext.Contains(x.Item1.Name), BackupFilesService.Resolve(x.Item1.Name, x.Item4, archiveIndex)))
            .ToList();

        // Names already listed locally are skipped below, so a file in both directories appears
        // once.
        var local = files.Select(x => x.Item1.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        list.AddRange(ScanDirectory(e.ExternalDirectory)
            .Where(x => !local.Contains(x.Item1.Name))
            .Select(x => new BackupEntryDto(x.Item1.Name, x.Item1.Length,
                new DateTimeOffset(x.Item4, time.GetLocalNow().Offset), x.Item2, x.Item3,
                true, BackupFilesService.Resolve(x.Item1.Name, x.Item4, archiveIndex))));

        return list.OrderByDescending(i => i.CreatedAt).ToList();
    }

    public async Task<string> ResolveForExportAsync(string fileName, CancellationToken ct)
    {
        var name = Path.GetFileName(fileName ?? string.Empty);
        // GetFileName strips any directory part, so input such as "sub/x" differs from its result
        // and is rejected. The name must also parse in one of the two naming formats.
        if (name != fileName || (ParseName(name) is null && BackupFilesService.ParseName(name) is null))
            throw new NotFoundException("BackupFile", fileName ?? "?");

        var e = await LoadSettingsAsync(ct);
        // The local directory is checked before the external one; a null external directory is
        // skipped.
        var hit = new[] { directory, e.ExternalDirectory }
            .Where(d => d is not null)
            .Select(d => Path.Combine(d!, name))
            .FirstOrDefault(File.Exists);
        return hit ?? throw new NotFoundException("BackupFile", name);
    }

    public static IReadOnlyList<string> RetentionDeletes(
        IEnumerable<(string Name, BackupKind Kind, DateTime CreatedAt)> files,
        int keepDaily, int keepWeekly)
    {
        var list = files.ToList();
        // Only Scheduled and EndOfDay copies follow the daily and weekly limits.
        var dated = list.Where(f => f.Kind is BackupKind.Scheduled or BackupKind.EndOfDay)
            .OrderByDescending(f => f.CreatedAt).ToList();

        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The list is sorted newest first, so First() is each day's newest copy. At least one day
        // is kept even when keepDaily is 0; for example, keepDaily 2 over three days keeps the
        // newest copy of the two latest days.
        foreach (var g in dated.GroupBy(f => f.CreatedAt.Date).OrderByDescending(g => g.Key)
                     .Take(Math.Max(1, keepDaily)))
            keep.Add(g.First().Name);
        // Weekly groups use ISO year and week. A keepWeekly of 0 adds nothing, and a name already
        // kept daily is not added twice.
        foreach (var g in dated.GroupBy(f => (ISOWeek.GetYear(f.CreatedAt), ISOWeek.GetWeekOfYear(f.CreatedAt)))
                     .OrderByDescending(g => g.Key)
                     .Take(Math.Max(0, keepWeekly)))
            keep.Add(g.First().Name);

        var deletes = dated.Where(f => !keep.Contains(f.Name)).Select(f => f.Name).ToList();
        // The newest 20 PreUpdate and 5 PreRestore copies survive. Kinds not named here are never
        // returned for deletion.
        deletes.AddRange(list.Where(f => f.Kind == BackupKind.PreUpdate)
            .OrderByDescending(f => f.CreatedAt).Skip(20).Select(f => f.Name));
        deletes.AddRange(list.Where(f => f.Kind == BackupKind.PreRestore)
            .OrderByDescending(f => f.CreatedAt).Skip(5).Select(f => f.Name));
        return deletes;
    }
}
