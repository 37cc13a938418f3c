/*
 * Takes an uploaded backup into the backup directory, and decrypts a stored backup into a plain
 * file. An upload whose file name parses as a backup name is stored under that name. Any other
 * upload gets a name built from a parsed or current time and a key kind. Both import paths stream
 * the body into a unique "in-" staging file, reject it when it is over 2 GiB, under 64 bytes or of
 * format 0, then move it into place, record a security event, save the database and log. A finally
 * block deletes any staging file that was not moved.
 */
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Services;

public sealed partial class BackupManager
{
    /// <summary>
    /// Decrypts source into the file at plain through a key-bundle splitter and returns the keys
    /// the splitter collected; Complete runs before Keys is read. The key is picked in this order:
    /// a non-empty password; the device key from GetKey when kind is Machine and the header of
    /// source does not report Passphrase; otherwise a master key looked up through keyRing.Find.
    /// </summary>
    async Task<IReadOnlyDictionary<string, byte[]>> DecryptingAsync(
        string source, bool diskGuard, string plain, string? password, BackupKeyKind kind, CancellationToken ct)
    {
        await using FileStream input = File.OpenRead(source);
        // The encrypted file's size serves as the estimate of the space the plain output needs,
        // checked before the output file is created.
        if (diskGuard) DiskGuardStream.EnsureFree(plain, input.Length);
        Stream output = diskGuard
            ? new DiskGuardStream(File.Create(plain), plain)
            : File.Create(plain);
        await using (output)
        {
            BackupKeyBundle.Splitter splitter = new(output);
            if (password is { Length: > 0 })
            {
                await BackupCrypto.DecryptAsync(input, splitter, password, ct);
            }
            // Master-key copies are named with the machine letter too; the header tells them apart.
            else if (kind == BackupKeyKind.Machine && await BackupCrypto.ReadKeyKindAsync(source, ct) != BackupKeyKind.Passphrase)
            {
                await BackupCrypto.DecryptAsync(input, splitter, GetKey(), ct);
            }
            else
            {
                await BackupCrypto.DecryptWithMasterKeyAsync(input, splitter, keyRing.Find, ct);
            }
            splitter.Complete();
            return splitter.Keys;
        }
    }

    /// <summary>
    /// A name accepted by BackupFilesService.ParseName sends the upload to ImportExactAsync. Null
    /// or unparsable names fall through to the path that builds a new name.
    /// </summary>
    public async Task<BackupImportResultDto> ImportAsync(
        string? originalName, Stream body, string? userName, CancellationToken ct)
    {
        if (originalName is not null)
        {
            (BackupKind Kind, BackupKeyKind Key, DateTime CreatedAt)? exactName =
                BackupFilesService.ParseName(Path.GetFileName(originalName));
            if (exactName is not null)
            {
                return await ImportExactAsync(body, Path.GetFileName(originalName), userName, ct);
            }
        }

        Directory.CreateDirectory(directory);
        const string stagingPrefix = "in-";
        const string stagingSuffix = ".pos";
        // A new GUID makes the staging name unique, and FileMode.CreateNew throws rather than
        // reuse an existing file.
        string staging = Path.Combine(directory, $"{stagingPrefix}{Guid.NewGuid():N}{stagingSuffix}");
        try
        {
            long length = 0;
            await using (FileStream file = new(
                staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                byte[] chunk = new byte[64 * 1024];
                int read;
                while ((read = await body.ReadAsync(chunk, ct)) > 0)
                {
                    length += read;
                    // The limit is 2,147,483,648 bytes, kept in long arithmetic by 2L. It is
                    // checked after each chunk is counted, so a body of exactly that size passes,
                    // while one more byte throws before that chunk is written.
                    if (length > 2L * 1024 * 1024 * 1024)
                    {
                        throw new DomainException(
                            ErrorCodes.ValidationFailed, "Yedek dosyası büyük.");
                    }
                    await file.WriteAsync(chunk.AsMemory(0, read), ct);
                }
            }

            int format = await BackupCrypto.ReadFormatAsync(staging, ct);
            // The size floor holds for every format: a 63-byte file is rejected even when its
            // header reads as a known format.
            if (length < 64 || format == 0)
            {
                throw new DomainException(
                    ErrorCodes.ValidationFailed, "Dosya bir yedek değil.");
            }

            (BackupKind Kind, BackupKeyKind Key, DateTime CreatedAt)? parsed =
                originalName is null ? null : ParseName(Path.GetFileName(originalName));
            // Key kind for the name: a parsed name wins; otherwise format 2 gives Password; format
            // 3 gives the kind stored in the header, or Passphrase when the header yields none;
            // any other format gives Passphrase.
            BackupKeyKind keyKindForName;
            if (parsed is not null)
            {
                keyKindForName = parsed.Value.Key;
            }
            else if (format == 2)
            {
                keyKindForName = BackupKeyKind.Password;
            }
            else if (format == 3)
            {
                keyKindForName = await BackupCrypto.ReadKeyKindAsync(staging, ct) ??
                    BackupKeyKind.Passphrase;
            }
            else
            {
                keyKindForName = BackupKeyKind.Passphrase;
            }

            DateTime createdAt = parsed?.CreatedAt ?? time.GetLocalNow().DateTime;

            // A device-keyed copy opens only with the device key of the computer that made it.
            string? importedWarning =
                keyKindForName == BackupKeyKind.Machine ? Galvotec.Pos.Server.Localization.ServerText.BackupMsg.DeviceKeyImport() : null;

            // Aynı saniyeye düşen farklı bir yedek ezilmez; aynı içerikli dosya
            // zaten varsa onun adı kullanılır.
            string name = Name(createdAt, keyKindForName);
            // When a name for 12:00:00 is held by a different file, the loop tries 12:00:01, then
            // 12:00:02, up to 120 times. A file with equal length and equal content ends the loop,
            // and its name is reused. Length is compared first, so content is only read for files
            // of the same size.
            for (int attempt = 0; attempt < 120 &&
                File.Exists(Path.Combine(directory, name)); attempt++)
            {
                string existing = Path.Combine(directory, name);
                if (new FileInfo(existing).Length == length &&
                    await SameContentAsync(existing, staging, ct))
                {
                    break;
                }
                createdAt = createdAt.AddSeconds(1);
                name = Name(createdAt, keyKindForName);
            }
            string destination = Path.Combine(directory, name);
            // Var olan dosyanın üzerine yazmadan yerleştir.
            if (!File.Exists(destination))
            {
                File.Move(staging, destination);
            }
            db.AddSecurityEvent(
                "Desktop yedeği içe alındı", "Yedek", name,
                new { Size = length, Original = originalName is null ? null : Path.GetFileName(originalName),
                    By = userName });
            await db.SaveChangesAsync(ct);
            logger.LogInformation("Importierte Desktop-Sicherung: {Name} ({Size} Bytes).", name, length);
            // Generated names are always reported as BackupKind.Manual, with the key kind chosen
            // above and the offset of the current local time.
            return new BackupImportResultDto(
                new BackupEntryDto(
                    name, length, new DateTimeOffset(createdAt, time.GetLocalNow().Offset),
                    BackupKind.Manual, keyKindForName, false, null),
                Warning: importedWarning)
            ;
        }
        finally
        {
            try
            {
                // After a successful move the staging path is gone, so this deletes only rejected,
                // failed or duplicate uploads.
                if (File.Exists(staging)) File.Delete(staging);
            }
            catch (IOException)
            {
                // Silinemeyen hazırlama dosyası asıl sonucu gölgelemesin.
            }
        }
    }

    /// <summary>
    /// Stores an upload under its own parsed name. It uses the same staging, size and format checks
    /// as ImportAsync, and the parsed kind, key kind and creation time go into the result.
    /// </summary>
    private async Task<BackupImportResultDto> ImportExactAsync(
        Stream body, string name, string? userName, CancellationToken ct)
    {
        Directory.CreateDirectory(directory);
        (BackupKind Kind, BackupKeyKind Key, DateTime CreatedAt) parsed =
            BackupFilesService.ParseName(name) ??
            throw new DomainException(ErrorCodes.ValidationFailed, "Yedek dosya adı geçersiz.");
        string staging = Path.Combine(directory, $"in-{Guid.NewGuid():N}.pos");
        try
        {
            long length = 0;
            await using (FileStream file = new(
                staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                byte[] chunk = new byte[64 * 1024];
                int read;
                while ((read = await body.ReadAsync(chunk, ct)) > 0)
                {
                    length += read;
                    if (length > 2L * 1024 * 1024 * 1024)
                    {
                        throw new DomainException(
                            ErrorCodes.ValidationFailed, "Yedek dosyası büyük.");
                    }
                    await file.WriteAsync(chunk.AsMemory(0, read), ct);
                }
            }

            if (length < 64 || await BackupCrypto.ReadFormatAsync(staging, ct) == 0)
            {
                throw new DomainException(
                    ErrorCodes.ValidationFailed, "Dosya bir yedek değil.");
            }

            // Unlike the generated-name path, this overwrites any existing backup of the same
            // name.
            File.Move(staging, Path.Combine(directory, name), true);
            db.AddSecurityEvent(
                "Adlı yedek içe alındı", "Yedek", name,
                new { Size = length, By = userName });
            await db.SaveChangesAsync(ct);
            logger.LogInformation("Importierte benannte Sicherung: {Name} ({Size} Bytes).", name, length);
            // The name is passed again as the last entry argument, and no warning is returned,
            // even for device-keyed names.
            return new BackupImportResultDto(
                new BackupEntryDto(
                    name, length, new DateTimeOffset(parsed.CreatedAt, time.GetLocalNow().Offset),
                    parsed.Kind, parsed.Key, false, name),
                null);
        }
        finally
        {
            try
            {
                if (File.Exists(staging)) File.Delete(staging);
            }
            catch (IOException)
            {
                // Silinemeyen hazırlama dosyası asıl sonucu gölgelemesin.
            }
        }
    }
}
