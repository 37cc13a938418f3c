/*
 * Runs one-shot maintenance commands from the command line instead of starting the web host. The
 * commands are database migration, restore of an encrypted backup, a file-driven privileged
 * database request, installer script generation, string protection and plain backup decryption.
 * TryRunAsync dispatches on the first argument. Each database command first calls
 * UseSystemContextRoot, then rebuilds configuration from the appsettings files and environment
 * variables, and checks the admin connection locality before touching the database. Restore
 * decrypts to a temporary file beside the backup, restores and migrates the database, reinstalls
 * bundled keys and then restores a matching files backup, deleting its temporary files in finally
 * blocks.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging.Abstractions;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Seed;
using Galvotec.Pos.Server.Endpoints;
using Galvotec.Pos.Server.Integration.Delivery;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Galvotec.Update;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// The only state it writes is RestoreSafety.ExpectedCacheDirectory, which UseSystemContextRoot may
/// set for the rest of the process.
/// </summary>
public static class Cli
{
    /// <summary>
    /// Opts a restore into SchemaPolicy.AcceptIncompatible. RunRestoreAsync honours it only once
    /// AdminOverride.Problem reports nothing, and then passes AcceptIncompatibleSchema as the
    /// confirmation callback.
    /// </summary>
    public const string AcceptSchemaFlag = "--accept-schema-differences";

    /// <summary>
    /// Accepted as an exact equivalent of AcceptSchemaFlag; the error messages print the
    /// AcceptSchemaFlag spelling.
    /// </summary>
    public const string AcceptSchemaFlagTr = "--sema-farkini-kabul-et";

    /// <summary>
    /// Handles one-shot maintenance commands before the web host is built. Returns
    /// (handled, exitCode); when handled the caller exits instead of starting the server.
    /// </summary>
    public static async Task<(bool Handled, int ExitCode)> TryRunAsync(string[] args)
    {
        // Any exception thrown below, for example from an unparsable port, is caught and reported
        // as handled with exit code 1, so the server is not started after a failed command.
        try
        {
            // When a when-guard does not fit the argument count, the case is skipped and the
            // method returns (false, 0). For example, restore with no file argument is left to
            // normal server start.
            switch (args[0])
            {
                // Both spellings take the same path; the flags after the command are parsed inside
                // RunMaintenanceAsync.
                case "migrate":
                case "migration":
                    return (true, await RunMaintenanceAsync(args));

                case "restore" when args.Length >= 2:
                    return (true, await RunRestoreAsync(args));

                // Needs exactly a request file and a result file; any other count is not treated
                // as a command.
                case "db-request" when args.Length == 3:
                    return (true, await RunDatabaseRequestAsync(args[1], args[2]));

                // Arguments are the output path, the web directory and an optional port. For
                // example, [cmd, out, web] uses port 5150, and [cmd, out, web, 6000] uses 6000.
                case "garson-install" when args.Length is 3 or 4:
                {
                    var web = args[2];
                    var port = args.Length == 4 ? int.Parse(args[3], CultureInfo.InvariantCulture) : 5150;
                    // Icons missing from the web directory are passed as null rather than failing
                    // here.
                    var script = GarsonWebEndpoints.BuildInstallerScript(
                        Array.Empty<string>(), port, null,
                        ReadWebFile("favicon.ico"), ReadWebFile("icon-192.png"),
                        ServerVersion.Informational);
                    // UTF8Encoding(true) writes a byte-order mark at the start of the script.
                    File.WriteAllText(args[1], script, new UTF8Encoding(true));
                    Console.WriteLine("Installer script: " + args[1]);
                    return (true, 0);

                    // Local function capturing web; it checks existence before reading, so an
                    // absent file yields null.
                    byte[]? ReadWebFile(string name) =>
                        File.Exists(Path.Combine(web, name)) ? File.ReadAllBytes(Path.Combine(web, name)) : null;
                }

                // Prints the protected form of the single argument to standard output; nothing is
                // stored.
                case "protect" when args.Length == 2:
                    Console.WriteLine(KeyStore.ProtectString(args[1]));
                    return (true, 0);

                case "backup-decrypt" when args.Length == 3:
                {
                    // The environment variable takes precedence; the console prompt is used when
                    // it is unset or empty.
                    var password = Environment.GetEnvironmentVariable("POS__DATABASEREQUEST__PASSWORD");
                    if (string.IsNullOrEmpty(password))
                    {
                        Console.Write("Backup password: ");
                        password = Console.ReadLine() ?? string.Empty;
                    }

                    // File.Create truncates an existing output file. If decryption fails part-way,
                    // the partial output stays on disk and the error reaches the outer catch.
                    await using (var input = File.OpenRead(args[1]))
                    await using (var output = File.Create(args[2]))
                    {
                        await BackupCrypto.DecryptAsync(input, output, password, CancellationToken.None);
                    }

                    Console.WriteLine("Decrypted: " + args[2]);
                    return (true, 0);
                }
            }

            // Unmatched commands return not handled, so the caller goes on to start the server.
            return (false, 0);
        }
        catch (Exception error)
        {
            // Only the exception type name and message are printed, without a stack trace.
            Console.Error.WriteLine("HATA: " + error.GetType().Name + ": " + error.Message);
            return (true, 1);
        }
    }

    /// <summary>
    /// Under a SYSTEM principal the context root is a fixed, SYSTEM-only directory. Outside
    /// SYSTEM this is a no-op and the normal root applies.
    /// </summary>
    private static void UseSystemContextRoot()
    {
        // Only Windows has a SYSTEM identity to check, so other platforms keep the default root.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // IsSystem is true only for the LocalSystem account; any other account returns here
            // unchanged.
            using var identity = WindowsIdentity.GetCurrent();
            if (!identity.IsSystem)
            {
                return;
            }

            var stateRoot = new UpdatePaths().SystemStateDirectory;
            // The state directory is restricted before the run subdirectory is created beneath it.
            SecureDirectory.EnsureSystemOnly(stateRoot);
            var systemRoot = Path.Combine(stateRoot, "run");
            Directory.CreateDirectory(systemRoot);
            // Assigned only after every step above succeeded, so a failure part-way leaves the
            // static at its previous value.
            RestoreSafety.ExpectedCacheDirectory = systemRoot;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The default root stays in place.
        }
    }

    /// <summary>
    /// Asks the operator whether to continue a restore whose schema differs from this build.
    /// </summary>
    private static bool AcceptIncompatibleSchema(IReadOnlyList<string> findings)
    {
        Console.WriteLine("GARSON-DESTEK' SURUMU BELGELERDE 'UYUMLU EK' OLARAK ACIKLAMAYAN SEMA");
        // At most 200 findings are listed, but the answer applies to the whole list.
        foreach (var finding in findings.Take(200))
        {
            Console.WriteLine("  - " + finding);
        }
        Console.WriteLine("How to restore transactions: the full pre-upgrade backup is untouched.");
        Console.Write("Type 'yes' to accept this risk and continue: ");
        // Only the exact lower-case word yes, after trimming whitespace, accepts. YES, y, an empty
        // line or end of input (null) all decline.
        return string.Equals(Console.ReadLine()?.Trim(), "yes", StringComparison.Ordinal);
    }

    /// <summary>
    /// Executes one privileged database request read from a JSON file and writes a
    /// DatabaseRequestResult to resultFile. Returns 0 when the result is Ok, otherwise 1.
    /// </summary>
    private static async Task<int> RunDatabaseRequestAsync(string requestFile, string resultFile)
    {
        // Called first so that, under SYSTEM, the context root is fixed before any request work
        // begins.
        UseSystemContextRoot();

        // One request at a time — a second run would replay the file.
        using var runLock = DatabaseRequestFiles.TryHoldRunLock(Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(requestFile))!, DatabaseRequestFiles.RunLockFile));

        // ASPNETCORE_ENVIRONMENT wins over DOTNET_ENVIRONMENT, and Production applies when neither
        // is set. The name Virtual changes the secrets directory and the install registry.
        var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
            ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
            ?? "Production";
        // Later sources override earlier ones: environment variables beat
        // appsettings.{environment}.json, which beats appsettings.json. Both files are optional.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile("appsettings." + environment + ".json", optional: true)
            .AddEnvironmentVariables()
            .Build();
        var secretsDirectory = ServerConfiguration.SecretsDirectory(
            configuration, environment == "Virtual", WindowsServiceHelpers.IsWindowsService());
        var connectionString = ServerConfiguration.RuntimeConnectionString(configuration, secretsDirectory);

        // Read before the privileged connection is resolved, so a failure result can still carry
        // the request Id. It falls back to Guid.Empty when the read yields null.
        DatabaseRequest? request = JsonFile.Read<DatabaseRequest>(requestFile);
        DatabaseConnectionInfo privileged;
        try
        {
            privileged = ServerConfiguration.PrivilegedRequestConnection(
                configuration, connectionString, ServerConfiguration.InstallRegistry(environment == "Virtual"));
        }
        catch (UntrustedDatabaseTargetException error)
        {
            // The result file is written even on this failure, so the request ends with a Locality
            // failure code rather than no result.
            JsonFile.Write(resultFile, new DatabaseRequestResult
            {
                Id = request?.Id ?? Guid.Empty,
                Ok = false,
                Code = DatabaseRequestFailures.Locality,
                Detail = error.Message,
                CompletedAt = DateTimeOffset.UtcNow,
            });
            Console.Error.WriteLine("PostgreSQL baglantisi duzeltilemedi:\n" + error.Message);
            return 1;
        }
        // Checked after the privileged connection is resolved and before any command runs.
        // Database:AllowRemote reads as false when the key is absent.
        SqlLocality.EnsureLocal(privileged.Admin, configuration.GetValue<bool>("Database:AllowRemote"));

        // Passing null as the explicit directory leaves ServerPaths.ForCli to work from the
        // DataDirectory setting alone.
        var dataDir = ServerPaths.ForCli(null, configuration["DataDirectory"]);
        // The KeyStore is passed as a factory, so it is constructed only if the command invokes
        // it.
        var result = await PrivilegedDatabaseCommand.ExecuteAsync(
            request!, privileged, Path.Combine(dataDir, "Update"),
            () => new KeyStore(dataDir, NullLogger<KeyStore>.Instance), DateTimeOffset.UtcNow, NullLogger.Instance, CancellationToken.None);

        JsonFile.Write(resultFile, result);
        // Prints one status line. For example, Ok with Code C and null Detail prints "TAMAM C"; a
        // Detail D appends " - D".
        Console.WriteLine($"{(result.Ok ? "TAMAM" : "HATA")} {result.Code}{(result.Detail is null ? string.Empty : " - " + result.Detail)}");
        return result.Ok ? 0 : 1;
    }

    /// <summary>
    /// Applies schema migrations, or on SQLite creates the schema and base data. It can also write
    /// a JSON report of the migration range.
    /// </summary>
    private static async Task<int> RunMaintenanceAsync(string[] args)
    {
        UseSystemContextRoot();

        string? installCheck = null;
        string? reportFile = null;
        // Scanning starts at index 1. A flag needs a following value, so a trailing --report with
        // nothing after it is ignored, and unknown arguments are skipped.
        for (var i = 1; i < args.Length; i++)
        {
            if (args[i] == "--install-check" && i + 1 < args.Length)
            {
                installCheck = args[++i];
            }
            else if (args[i] == "--report" && i + 1 < args.Length)
            {
                reportFile = args[++i];
            }
        }

        var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
            ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
            ?? "Production";
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile("appsettings." + environment + ".json", optional: true)
            .AddEnvironmentVariables()
            .Build();
        var secretsDirectory = ServerConfiguration.SecretsDirectory(
            configuration, environment == "Virtual", WindowsServiceHelpers.IsWindowsService());

        // The migrations are SQL Server's: on the SQLite stand-in the schema comes from the model and
        // the base data from DbSeeder, as the server start makes them.
        var database = configuration.GetSection(DatabaseOptions.Section).Get<DatabaseOptions>() ?? new DatabaseOptions();
        // On this path --install-check and --report have no effect, and neither the locality check
        // nor the stale audit cleanup runs.
        if (database.IsSqlite)
        {
            Console.WriteLine("Migrating database...");
            await using var db = new PosDbContext(new DbContextOptionsBuilder<PosDbContext>()
                .UseSqlite(ServerConfiguration.RuntimeConnectionString(configuration, secretsDirectory)).Options);
            await db.Database.EnsureCreatedAsync();
            // Uses the demo restaurant name when SeedDemoData is set, otherwise the configured
            // RestaurantName.
            await DbSeeder.EnsureBaseDataAsync(db, database.SeedDemoData ? DbSeeder.DemoRestaurantName : database.RestaurantName);
            Console.WriteLine("TAMAM");
            return 0;
        }

        // Resolves the runtime login and the admin connection. --install-check and the install
        // registry are inputs here, and progress lines go to the console.
        var (runtimeLogin, admin, _) = await ServerConfiguration.MaintenanceConnectionsAsync(
            configuration, ServerConfiguration.RuntimeConnectionString(configuration, secretsDirectory),
            installCheck, ServerConfiguration.InstallRegistry(environment == "Virtual"), Console.WriteLine, null);

        SqlLocality.EnsureLocal(admin, configuration.GetValue<bool>("Database:AllowRemote"));

        // An absent MigrationNature setting means incremental.
        var migrationNature = configuration["MigrationNature"] ?? "incremental";
        // Stale audit databases are dropped before migrating, whether or not the migration later
        // succeeds.
        await PrivilegedDatabaseOps.DropStaleAuditDatabasesAsync(admin, NullLogger.Instance, CancellationToken.None);
        Console.WriteLine("Migrating database...");

        // The pre-migration marker is queried only when a report was requested.
        string? beforeMigration = reportFile is null
            ? null
            : await DatabaseMaintenance.LatestAppliedMigrationAsync(admin);
        try
        {
            await DatabaseMaintenance.MigrateAsync(admin, ServerConfiguration.AppLogin(runtimeLogin), migrationNature);
        }
        finally
        {
            // Written in finally, so a failed migration still records how far it got; the
            // exception then continues to TryRunAsync's catch.
            if (reportFile is not null)
            {
                var after = await DatabaseMaintenance.LatestAppliedMigrationAsync(admin);
                // If the marker is unchanged, reason is null, so ExpandOnly and Incompatible are
                // both null. A changed marker with an empty list gives ExpandOnly true. A
                // non-empty list gives ExpandOnly false and copies the findings.
                var reason = beforeMigration == after
                    ? null
                    : MigrationCompatibility.IncompatibilitiesBetween(beforeMigration, after);
                JsonFile.Write(reportFile, new MigrationReport
                {
                    Before = beforeMigration,
                    After = after,
                    ExpandOnly = reason is null ? null : reason.Count == 0,
                    Incompatible = reason is { Count: > 0 } ? reason.ToList() : null,
                    At = DateTimeOffset.UtcNow,
                });
            }
        }

        Console.WriteLine("TAMAM");
        return 0;
    }

    /// <summary>
    /// Restores an encrypted database backup, its bundled keys and its matching files backup into
    /// this installation.
    /// </summary>
    private static async Task<int> RunRestoreAsync(string[] args)
    {
        UseSystemContextRoot();
        // A full path makes the temporary file and the files-backup scan resolve beside the backup
        // regardless of the current directory.
        string databaseBackupFile = Path.GetFullPath(args[1]);

        string? installCheck = null;
        string? dataDir = null;
        var adminOverride = false;
        // Options start at index 2 because args[1] is the backup file; either schema flag spelling
        // sets adminOverride.
        for (var i = 2; i < args.Length; i++)
        {
            if (args[i] == "--install-check" && i + 1 < args.Length)
            {
                installCheck = args[++i];
            }
            else if (args[i] == "--data-dir" && i + 1 < args.Length)
            {
                dataDir = args[++i];
            }
            else if (args[i] is AcceptSchemaFlag or AcceptSchemaFlagTr)
            {
                adminOverride = true;
            }
        }

        // Checked before the backup is opened, so a refused override exits with 1 without
        // decrypting anything.
        if (adminOverride)
        {
            // An incompatible schema is never restored without a human decision.
            var problem = AdminOverride.Problem(AdminOverride.Context());
            if (problem is not null)
            {
                Console.Error.WriteLine($"{AcceptSchemaFlag} {problem}");
                return 1;
            }
        }

        (BackupKind Kind, BackupKeyKind KeyKind, DateTime StampUtc) header;
        // The file name must parse into kind, key kind and UTC stamp. A missing file and an
        // unparsable name both print Invalid backup.
        if (File.Exists(databaseBackupFile)
            && BackupManager.ParseName(Path.GetFileName(databaseBackupFile)) is { } parsed)
        {
            header = parsed;
        }
        else
        {
            Console.Error.WriteLine("Invalid backup.");
            return 1;
        }

        var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
            ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
            ?? "Production";
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile("appsettings." + environment + ".json", optional: true)
            .AddEnvironmentVariables()
            .Build();
        var secretsDirectory = ServerConfiguration.SecretsDirectory(
            configuration, environment == "Virtual", WindowsServiceHelpers.IsWindowsService());
        var runtimeConnectionString = ServerConfiguration.RuntimeConnectionString(configuration, secretsDirectory);

        var (runtimeLogin, admin, appLogin) = await ServerConfiguration.MaintenanceConnectionsAsync(
            configuration, runtimeConnectionString,
            installCheck, ServerConfiguration.InstallRegistry(environment == "Virtual"), Console.WriteLine, null);

        SqlLocality.EnsureLocal(admin, configuration.GetValue<bool>("Database:AllowRemote"));

        // An explicit --data-dir goes to ForCli together with the configured DataDirectory.
        dataDir = ServerPaths.ForCli(dataDir, configuration["DataDirectory"]);

        BackupKeyRing? masterRing = null;
        // The master ring is considered only for passphrase backups, with no password in the
        // environment, and of encrypted format 2 or later. For example, a format 1 passphrase
        // backup always uses the password path.
        var useMasterKey = header.KeyKind == BackupKeyKind.Passphrase
            && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("POS__DATABASEREQUEST__PASSWORD"))
            && await BackupCrypto.ReadFormatAsync(databaseBackupFile, CancellationToken.None) >= 2;
        if (useMasterKey)
        {
            masterRing = new BackupKeyRing(
                new Integration.IntegrationSecrets(null!, dataDir, false, NullLogger<Integration.IntegrationSecrets>.Instance),
                NullLogger<BackupKeyRing>.Instance);
            // A ring with no stored passphrase is dropped, so the password path below applies
            // instead.
            if (!masterRing.HasPassphrase)
            {
                masterRing = null;
            }
        }

        string password;
        // Machine-keyed backups ignore any supplied password. The key file under Keys is
        // unprotected, and its bytes, Base64 encoded, become the password string.
        if (header.KeyKind == BackupKeyKind.Machine)
        {
            var keyFile = Path.Combine(dataDir, "Keys", "backup.key");
            if (!File.Exists(keyFile))
            {
                Console.Error.WriteLine("Backup key file not found: " + keyFile + ".");
                return 1;
            }

            password = Convert.ToBase64String(KeyStore.Unprotect(File.ReadAllBytes(keyFile)));
        }
        else if (masterRing is not null)
        {
            // An empty password marks the master-ring path; this is also the value that
            // RestoreFilesAsync receives.
            password = string.Empty;
        }
        else
        {
            // An empty value and an absent variable both fall through to the console prompt.
            password = Environment.GetEnvironmentVariable("POS__DATABASEREQUEST__PASSWORD") ?? string.Empty;
            if (password.Length == 0)
            {
                Console.Write("Backup password: ");
                password = Console.ReadLine() ?? string.Empty;
            }
        }

        // A dot-prefixed name with a fresh Guid beside the backup; the outer finally removes it on
        // success, failure or early return.
        var decryptedFile = Path.Combine(
            Path.GetDirectoryName(databaseBackupFile)!, $".restore-{Guid.NewGuid():N}.bak");
        try
        {
            IReadOnlyDictionary<string, byte[]>? keys;
            await using (var input = File.OpenRead(databaseBackupFile))
            await using (var output = File.Create(decryptedFile))
            {
                // The splitter receives the decrypted stream and writes into output. Complete is
                // called after decryption, and only then are Keys read, which may be null.
                var splitter = new BackupKeyBundle.Splitter(output);
                if (masterRing is not null)
                {
                    await BackupCrypto.DecryptWithMasterKeyAsync(input, splitter, masterRing.Find, CancellationToken.None);
                }
                else
                {
                    await BackupCrypto.DecryptAsync(input, splitter, password, CancellationToken.None);
                }

                splitter.Complete();
                keys = splitter.Keys;
            }

            Console.WriteLine("Restoring " + appLogin + "...");

            IReadOnlyList<string> acceptedFindings;
            try
            {
                // The policy is Strict unless the override was accepted, in which case
                // AcceptIncompatibleSchema is the confirmation callback. The returned list holds
                // the findings that were accepted.
                acceptedFindings = await BackupRestorer.RestoreRawAsync(
                    admin, appLogin, decryptedFile, CancellationToken.None,
                    adminOverride ? SchemaPolicy.AcceptIncompatible : SchemaPolicy.Strict,
                    adminOverride ? AcceptIncompatibleSchema : (Func<IReadOnlyList<string>, bool>?)null);
            }
            catch (UnsafeBackupException error) when (!error.DatabaseReplaced)
            {
                // Reached only when the database was not replaced; an UnsafeBackupException after
                // replacement goes on to TryRunAsync's catch. At most 40 findings are printed.
                Console.Error.WriteLine("Unsafe backup — the maintenance gate needs the exact findings to open the database:");
                foreach (var finding in error.Findings.Take(40))
                {
                    Console.Error.WriteLine("  - " + finding);
                }

                // The flag hint is shown only when the override was not already given.
                if (!adminOverride)
                {
                    Console.Error.WriteLine("To force it despite the findings, re-run with " + AcceptSchemaFlag + " — only after choosing, with the company, exactly what to keep and what to drop.");
                }

                return 1;
            }
            catch (RestoreDeclinedException error)
            {
                Console.Error.WriteLine(error.Message);
                return 1;
            }

            try
            {
                // Migrates the restored database; the MigrationNature default matches
                // RunMaintenanceAsync.
                await DatabaseMaintenance.MigrateAsync(admin, ServerConfiguration.AppLogin(runtimeLogin), configuration["MigrationNature"] ?? "incremental");
            }
            finally
            {
                if (acceptedFindings.Count > 0)
                {
                    await SchemaAcceptance.RecordAsync(
                        Path.Combine(dataDir, "Update"), admin, Path.GetFileName(databaseBackupFile),
                        Environment.UserDomainName + "\\" + Environment.UserName,
                        acceptedFindings, DateTimeOffset.UtcNow, Console.WriteLine);
                }
            }

            // Keys are installed only after restore and migration. A null dictionary prints that
            // no keys were carried, while an empty one installs nothing but still prints the Keys
            // path.
            if (keys is not null)
            {
                var keyStore = new KeyStore(dataDir, NullLogger<KeyStore>.Instance);
                foreach (var (name, key) in keys)
                {
                    keyStore.Install(name, key);
                }

                Console.WriteLine("Keys restored to " + Path.Combine(dataDir, "Keys") + ".");
            }
            else
            {
                Console.WriteLine("The backup carried no keys.");
            }

            // Runs last. It reports its own decryption and I/O failures, so those leave the exit
            // code at 0.
            await RestoreFilesAsync(databaseBackupFile, header.StampUtc, dataDir, masterRing, password);

            Console.WriteLine("Done");
            return 0;
        }
        finally
        {
            // Removes the decrypted database copy whether restore succeeded, failed or returned
            // early.
            if (File.Exists(decryptedFile))
            {
                File.Delete(decryptedFile);
            }
        }
    }

    /// <summary>
    /// Restores the files backup that belongs to the restored database backup, if one exists
    /// beside it.
    /// </summary>
    private static async Task RestoreFilesAsync(string databaseBackupFile, DateTime stamp, string dataDir, BackupKeyRing? ring, string password)
    {
        // The scan covers the database backup's own directory. In each entry, Item1 is the file
        // and Item3 its key kind.
        var backupDirectory = Path.GetDirectoryName(Path.GetFullPath(databaseBackupFile))!;
        var backups = BackupFilesService.Scan(backupDirectory).ToList();
        // Resolve takes the database backup name, its stamp and the scanned names, and returns one
        // name or null.
        var match = BackupFilesService.Resolve(
            Path.GetFileName(databaseBackupFile), stamp, backups.Select(backup => (backup.Item1.Name, backup.Item4)));
        if (match is null)
        {
            Console.WriteLine("No files backup matches this database backup; files were not restored.");
            return;
        }

        var filesBackup = backups.First(backup => backup.Item1.Name == match);
        var decryptedFiles = Path.Combine(backupDirectory, $".restore-files-{Guid.NewGuid():N}.zip");
        try
        {
            try
            {
                await using (var input = File.OpenRead(filesBackup.Item1.FullName))
                await using (var output = File.Create(decryptedFiles))
                {
                    // The master ring is used only for passphrase-keyed files backups; every other
                    // case decrypts with the password argument.
                    if (ring is not null && filesBackup.Item3 == BackupKeyKind.Passphrase)
                    {
                        await BackupCrypto.DecryptWithMasterKeyAsync(input, output, ring.Find, CancellationToken.None);
                    }
                    else
                    {
                        await BackupCrypto.DecryptAsync(input, output, password, CancellationToken.None);
                    }
                }

                // Apply works from the decrypted copy and returns a file count and warnings, which
                // are printed one per line.
                var result = new BackupFilesService(
                    new DataDirectory(dataDir), new BackupDirectory(backupDirectory),
                    NullLogger<BackupFilesService>.Instance).Apply(decryptedFiles);
                Console.WriteLine($"{result.FileCount} file(s) restored from {match}.");
                foreach (var warning in result.Warnings)
                {
                    Console.WriteLine("  ! " + warning);
                }
            }
            catch (Exception error) when (error is CryptographicException or IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // Only these four exception types are reported here; any other failure propagates
                // and fails the command.
                Console.WriteLine("Files could not be restored: " + error.Message + ".");
            }
        }
        finally
        {
            // Cleanup ignores an IOException, such as the file still being in use, so it cannot
            // replace the outcome above.
            try
            {
                if (File.Exists(decryptedFiles))
                {
                    File.Delete(decryptedFiles);
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
