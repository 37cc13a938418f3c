using Galvotec.Pos.Server.Update;
using Galvotec.Update;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;


using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Security;

namespace Galvotec.Pos.Server.Services;

public class DatabaseAdminException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>
/// Konkretan uzrok odbijanja se nosi ovdje: neispravna kopija i cjelovitost šifriranog polja
/// traže suprotno rješenje, pa ne dijele poruku.
/// </summary>
public sealed class WrongBackupDatabaseException(string backupDatabase)
    : DatabaseAdminException(UpdateProtocol.ErrorWrongBackupDatabase,
        string.Format(
            Messages.Problem.WrongBackupDatabase, backupDatabase, UpdateProtocol.DemoDatabaseName))
{
    public string BackupDatabase { get; } = backupDatabase;
}

/// <summary>
/// Vrijeme čekanja okvira.
///
/// <para>Rokovi stoje zajedno zato što su postavljeni međusobno: <see cref="LostTaskGrace"/> mora
/// biti manji od <see cref="ClaimTimeout"/>, inače bi okvir u hodu dobio NEDOSTUPNO u trenutku dok
/// updater upravo nevidljivo pokreće zadatak. A razmak između pokretanja stoji baš u toj milosti:
/// s njim zadatak može opoziv primiti prije nego ga okvir pomisli izgubiti.</para>
/// </summary>
public sealed class DatabaseAdminOptions
{
    public const string Section = "Pos:DatabaseAdmin";

    public TimeSpan ClaimTimeout { get; set; } = TimeSpan.FromMinutes(2);

    public TimeSpan RelaunchEvery { get; set; } = TimeSpan.FromSeconds(20);

    public TimeSpan LostTaskGrace { get; set; } = TimeSpan.FromMinutes(1);

    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(1);
}

/// <summary>
/// Razlaže dvije stvari koje se lako miješaju.
///
/// <para><b>Povlastica se traži odmah</b>: pitanje je o <i>procesu</i>, je li okvir pokrenut kao
/// servis računa koji smije vratiti bazu.</para>
///
/// <para><b>Zaduživanje</b> okvir pokreće tek kad zaista nešto treba napraviti: jednom po radnji.</para>
/// </summary>
public sealed class DatabaseAdmin(
    DatabaseConnectionInfo connection,
    KeyStore keys,
    TimeProvider time,
    ILogger<DatabaseAdmin> logger,
    Galvotec.Update.UpdatePaths? paths = null,
    IUpdaterLauncher? launcher = null,
    UpdateOptions? updateOptions = null,
    DatabaseAdminOptions? options = null,
    Func<bool>? delegationAvailable = null,
    Func<TimeSpan, CancellationToken, Task>? wait = null) : IDatabaseAdmin
{
    private readonly DatabaseAdminOptions options = options ?? new DatabaseAdminOptions();

    private readonly Func<TimeSpan, CancellationToken, Task> wait =
        wait ?? ((d, ct) => Task.Delay(d, time, ct));

    private readonly Func<bool> delegationAvailable =
        delegationAvailable ?? (() => DelegationAvailable(paths, launcher, updateOptions));

    /// <summary>Okvir ostavilja ključevima samo host u kojem je updater na svome mjestu.</summary>
    private static bool DelegationAvailable(UpdatePaths? paths, IUpdaterLauncher? launcher, UpdateOptions? updateOptions)
        => paths is not null
           && launcher is not null
           && !string.Equals(updateOptions?.ApplyMode, UpdateApplyModes.Off, StringComparison.OrdinalIgnoreCase)
           && File.Exists(updateOptions?.UpdaterPath ?? Path.Combine(
               paths.InstallRoot, "updater", "current", "Galvotec.Pos.Updater.exe"))
           && Directory.Exists(paths.ComponentDirectory(AdminTasks.UpdateComponent));

    public async Task<DatabaseAdminMode> ResolveAsync(CancellationToken ct)
    {
        // The process's own restore privilege is checked first, so direct restore wins even when
        // the updater is also available.
        if (await PrivilegedDatabaseOps.HasRestorePrivilegeAsync(connection.Admin, ct))
            return DatabaseAdminMode.Direct;
        return delegationAvailable() ? DatabaseAdminMode.Delegated : DatabaseAdminMode.Unavailable;
    }

    public async Task RestoreReplaceAsync(string bakPath, CancellationToken ct)
    {
        switch (await ResolveAsync(ct))
        {
            case DatabaseAdminMode.Direct: await PrivilegedDatabaseOps.ReplaceAsync(connection, bakPath, ct); break;
            case DatabaseAdminMode.Delegated: await DelegateAsync(UpdateOperations.ReplaceDatabase, bakPath, ct); break;
            default: throw Unavailable();
        }
    }

    public async Task RestoreCreateAsync(string bakPath, CancellationToken ct)
    {
        switch (await ResolveAsync(ct))
        {
            case DatabaseAdminMode.Direct: await PrivilegedDatabaseOps.CreateAsync(connection, keys, bakPath, logger, ct); break;
            case DatabaseAdminMode.Delegated: await DelegateAsync(UpdateOperations.CreateDatabase, bakPath, ct); break;
            default: throw Unavailable();
        }
    }

    private static DatabaseAdminException Unavailable()
        => new(UpdateProtocol.ErrorUnavailable, Messages.Problem.DatabaseAdminUnavailable);

    private async Task DelegateAsync(string operation, string bakPath, CancellationToken ct)
    {
        // Paths are known to be present here because DelegateAsync runs only in Delegated mode,
        // which requires non-null paths and launcher.
        var updateFiles = paths!;
        var name = Path.GetFileName(bakPath);
        // Only the file name of the backup travels in the request, and it must pass the
        // accepted-name check before anything is written for the updater.
        if (!DatabaseRequestFiles.IsAcceptedBackupFile(name))
            throw new DatabaseAdminException(UpdateProtocol.ErrorBackupNotFound, Messages.Problem.BackupNotFound + name);

        var now = time.GetUtcNow();
        var pending = new DatabaseRequest
        {
            Id = Guid.NewGuid(),
            Operation = operation,
            BackupFile = name,
            Database = connection.DatabaseName,
            CreatedAt = now,
            ExpiresAt = now + options.ClaimTimeout,
        };

        // Otpad starih nalaza nema kada nastupiti drugdje: prvi indicator u izborniku pojavljuje se
        // prije ovog dohvata, i bez čišćenja bi na ukras zasvijetlio rezultat od prošli put.
        Delete(DatabaseRequestFiles.Result(updateFiles));
        Delete(DatabaseRequestFiles.Cancelled(updateFiles));
        JsonFile.Write(DatabaseRequestFiles.Request(updateFiles), pending);

        logger.LogWarning(Messages.Log.AdminDelegated, operation, pending.Id);

        var nextLaunch = now;
        DateTimeOffset? silentSince = null;
        await LaunchAsync(ct);
        while (true)
        {
            var result = JsonFile.Read<DatabaseRequestResult>(DatabaseRequestFiles.Result(updateFiles));
            // Results are matched by request Id, so a leftover result from an earlier request is
            // ignored and the loop keeps waiting instead of reporting someone else's outcome.
            if (result is not null && result.Id == pending.Id)
            {
                // The result file is removed before success or failure is reported, so the next
                // delegation never reads it again.
                Delete(DatabaseRequestFiles.Result(updateFiles));
                if (result.Ok)
                    return;

                // Known codes map to their own exception types so callers can tell them apart; any
                // other code becomes a generic DatabaseAdminException that keeps the code and the
                // detail text.
                throw result.Code switch
                {
                    UpdateProtocol.ErrorDatabaseAppeared => new DatabaseAppearedException(),
                    UpdateProtocol.ErrorWrongBackupDatabase => new WrongBackupDatabaseException(result.Detail),
                    UpdateProtocol.ErrorFieldKeyMismatch => new FieldKeyMismatchException(
                        result.Detail ?? Messages.Problem.FieldKeyMismatchMachine),
                    UpdateProtocol.ErrorUnsafeBackup => new UnsafeBackupException(
                        [result.Detail ?? Messages.Problem.UnsafeBackup], partial: false),
                    UpdateProtocol.ErrorUnsafeBackupPartial => new UnsafeBackupException(
                        [result.Detail ?? Messages.Problem.UnsafeBackup], partial: true),
                    UpdateProtocol.ErrorRestoreSpace => new RestoreSpaceException(result.Detail ?? Messages.Problem.RestoreSpace),
                    _ => new DatabaseAdminException(result.Code, string.Concat(
                        Messages.Problem.DatabaseAdminFailed, result.Code, Messages.Problem.DetailSeparator, result.Detail)),
                };
            }

            now = time.GetUtcNow();
            // Zahtjev kojem updater još nije pristupio prije isteka podignut doktor smije dokrajčiti:
            // time svi sljedeći prolazi vraćaju samo NEDOSTUPNO, i od karantene nema druge koristi.
            var awaitingUpdater = File.Exists(DatabaseRequestFiles.Request(updateFiles));
            // The request is withdrawn only once it has expired and the updater still has not
            // picked it up; if TryCancel does not return true, the loop keeps polling rather than
            // time out, so a claim that races the cancel still gets its result.
            if (awaitingUpdater && now >= pending.ExpiresAt)
            {
                if (DatabaseRequestFiles.TryCancel(updateFiles) == true)
                    throw new DatabaseAdminException(UpdateProtocol.ErrorTimeout, Messages.Problem.DatabaseAdminTimeout);
            }
            // Ponovljeno podizanje služi samo dok zadatak nije uhvaćen: nakon toga brbljanje o pokretu
            // ničemu ne služi, a na identični korisnik-koji-se-mijenja okvir vraćalo bi oduto.
            else if (awaitingUpdater && now - nextLaunch >= options.RelaunchEvery)
            {
                nextLaunch = now;
                await LaunchAsync(ct);
            }
            else if (!awaitingUpdater)
            {
                // Once the request file is gone, the held run lock is the only sign the updater is
                // still working; a held lock resets the silence timer, so LostTaskGrace counts
                // continuous silence, not total elapsed time.
                if (DatabaseRequestFiles.IsRunLockHeld(DatabaseRequestFiles.RunLock(updateFiles)))
                    silentSince = null;
                else
                {
                    // The grace period starts at the first poll that sees neither a request file
                    // nor a run lock, and it is never restarted by a relaunch, since relaunching
                    // only happens while the request file still exists.
                    silentSince ??= now;
                    if (now - silentSince.Value >= options.LostTaskGrace)
                        throw new DatabaseAdminException(UpdateProtocol.ErrorUnavailable, Messages.Problem.DatabaseAdminLost);
                }
            }

            await wait(options.PollInterval, ct);
        }
    }

    /// <summary>
    /// A failed or refused launch is only logged, not thrown; the polling loop's timeout and grace
    /// checks decide whether the operation fails. Cancellation still propagates.
    /// </summary>
    private async Task LaunchAsync(CancellationToken ct)
    {
        try
        {
            // Odbijanje je svejedno u hodu ako je updater u međuvremenu baš uhvatio dotadašnji
            // zahtjev, a svako čekanje do isteka za okvir znači NEDOSTUPNO umjesto rješenja.
            if (!await launcher!.LaunchAsync(ct))
                logger.LogWarning(Messages.Log.UpdaterNotLaunched);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, Messages.Log.UpdaterNotLaunched);
        }
    }

    /// <summary>
    /// Deletion failures are swallowed on purpose; a file that cannot be removed is left for the Id
    /// check to ignore.
    /// </summary>
    private static void Delete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
