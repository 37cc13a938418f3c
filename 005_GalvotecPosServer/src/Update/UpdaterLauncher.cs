/*
 * Starts the external updater, or declines to, and tells the caller whether the start succeeded.
 * In "task" mode a scheduled task is run through schtasks.exe and its exit code decides the
 * result. In "direct" mode the updater executable is started with the apply command and both
 * roots, without waiting for it. Any other mode logs and returns false. The pre-update backup
 * class makes a PreUpdate backup through BackupManager and returns its full file path.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Galvotec.Update;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Update;

/// <summary>
/// Εκκινεί τον updater σύμφωνα με το <see cref="UpdateOptions.ApplyMode"/>.
/// </summary>
public sealed class UpdaterLauncher : IUpdaterLauncher
{
    private readonly IOptions<UpdateOptions> options;
    private readonly UpdatePaths paths;
    private readonly ILogger<UpdaterLauncher> logger;

    public UpdaterLauncher(IOptions<UpdateOptions> options, UpdatePaths paths, ILogger<UpdaterLauncher> logger)
    {
        this.options = options;
        this.paths = paths;
        this.logger = logger;
    }

    public Task<bool> LaunchAsync(CancellationToken ct)
    {
        UpdateOptions o = options.Value;

        try
        {
            // The mode is lowercased, so "Task" and "DIRECT" match as well.
            switch (o.ApplyMode.ToLowerInvariant())
            {
                // Ο updater ξεκινά μέσω προγραμματισμένης εργασίας.
                case "task":
                    Process? watcherProcess = Process.Start(new ProcessStartInfo("schtasks.exe", "/Run /TN \"Galvotec Pos Updater\"")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    });
                    try
                    {
                        // Both output streams are read to the end so that a failure can be logged
                        // with the tool's own message.
                        string watcherOutput = watcherProcess!.StandardOutput.ReadToEnd() + watcherProcess.StandardError.ReadToEnd();
                        watcherProcess.WaitForExit(30_000);
                        if (watcherProcess.ExitCode != 0)
                        {
                            logger.LogError("UpdateWatcher exited {Exit}: {Output}", watcherProcess.ExitCode, watcherOutput.Trim());
                        }

                        // Only exit code 0 counts as started; the task itself runs apart from this
                        // process.
                        return Task.FromResult(watcherProcess.ExitCode == 0);
                    }
                    finally
                    {
                        watcherProcess?.Dispose();
                    }

                // Ο updater ξεκινά απευθείας, με τις διαδρομές εγκατάστασης και δεδομένων.
                case "direct":
                    // A configured UpdaterPath wins; otherwise
                    // "<InstallRoot>\Updater\bin\Galvotec.Pos.Updater.exe".
                    ProcessStartInfo updaterStart = new(o.UpdaterPath ?? Path.Combine(paths.InstallRoot, "Updater", "bin", "Galvotec.Pos.Updater.exe"))
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    // The order is fixed: the apply verb, then --install-root and its value, then
                    // --data-root and its value. ArgumentList passes each one unsplit, so paths
                    // containing spaces need no quoting.
                    foreach (string argument in new[] { "apply", "--install-root", paths.InstallRoot, "--data-root", paths.ProgramDataRoot })
                    {
                        updaterStart.ArgumentList.Add(argument);
                    }

                    // The handle is released at once and the updater is not awaited; true only
                    // means the start call did not throw.
                    Process.Start(updaterStart)?.Dispose();
                    return Task.FromResult(true);

                // Every unrecognised mode, "wait" included, ends here and reports that nothing was
                // launched.
                default:
                    logger.LogInformation("ApplyMode is 'wait' — not starting the updater. Belvelix waits for a 'run' file before it runs in the canonical layout.");
                    return Task.FromResult(false);
            }
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            // Start failures become false instead of an exception, so the caller can treat them
            // like a declined launch.
            logger.LogError(exception, "The updater could not be started; it will be retried on the next check window");
            return Task.FromResult(false);
        }
    }
}

public sealed class BackupManagerPreUpdateBackup : IPreUpdateBackup
{
    private readonly IServiceScopeFactory scopes;
    private readonly Galvotec.Pos.Server.Services.BackupDirectory backupDirectory;

    public BackupManagerPreUpdateBackup(IServiceScopeFactory scopes, Galvotec.Pos.Server.Services.BackupDirectory directory)
    {
        this.scopes = scopes;
        this.backupDirectory = directory;
    }

    /// <summary>
    /// A new scope is created and disposed for each backup, and BackupManager is resolved from it.
    /// </summary>
    public async Task<string> CreateAsync(CancellationToken ct)
    {
        using IServiceScope scope = scopes.CreateScope();
        Galvotec.Pos.Contracts.Backup.BackupEntryDto entry = await scope.ServiceProvider
            .GetRequiredService<Galvotec.Pos.Server.Services.BackupManager>()
            .CreateAsync(Galvotec.Pos.Contracts.Backup.BackupKind.PreUpdate, null, ct);
        // The entry holds only a file name, so it is joined to the backup directory to give the
        // full path.
        return Path.Combine(backupDirectory.Path, entry.FileName);
    }
}
