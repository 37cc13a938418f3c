#pragma warning disable CA1416 // Windows-only classes are reached on every platform and report their own failure.
using System.Diagnostics;
using Galvotec.Update;

namespace Galvotec.Updater;

/// <summary>
/// Güncelleyicinin komut satırı; her komut güncelleme kitaplığının kendi sınıflarına gider.
///
///   run [--install-root &lt;yol&gt;] [--data-root &lt;yol&gt;]   zamanlanmış görev (UpdaterScheduledTask)
///   apply --install-root &lt;yol&gt; --data-root &lt;yol&gt;     sunucunun doğrudan başlatması; run ile aynı iş
///   check --manifest &lt;dosya&gt; [--current &lt;sürüm&gt;] [--component &lt;ad&gt;] [--channel &lt;kanal&gt;]
///   relaunch [--from &lt;sürüm&gt;]                      güncellemeden sonra kasa programını yeniden açar
///   selftest                                       öz test
///
/// Çıkış kodları: 0 tamam/güncel, 1 hata ya da red, 2 bilinmeyen komut/eksik seçenek, 10 güncelleme var.
/// </summary>
public static class UpdaterCli
{
    public const int UpdateAvailable = 10;

    public static async Task<int> RunAsync(string[] args)
    {
        Dictionary<string, string> options;
        try
        {
            options = args.Length == 0 ? throw new ArgumentException("Komut yok.") : ParseOptions(args[1..]);
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            Usage();
            return 2;
        }

        switch (args[0])
        {
            case "run":
            case "apply":
                return await RunUpdatesAsync(Paths(options));
            case "check":
                return Check(options, UpdateKeyRing.Production());
            case "relaunch":
                return await RelaunchAsync(Paths(options), options.GetValueOrDefault("from"));
            case "selftest":
                return SelfTest.Run();
            default:
                Console.Error.WriteLine("Bilinmeyen komut: " + args[0]);
                Usage();
                return 2;
        }
    }

    /// <summary>
    /// Verifies the manifest file for the given current version: 10 when it brings a newer version,
    /// 0 when it is not newer, 1 when it is rejected for any other reason.
    /// </summary>
    public static int Check(IReadOnlyDictionary<string, string> options, UpdateKeyRing keyRing)
    {
        if (!options.TryGetValue("manifest", out var file))
        {
            Console.Error.WriteLine("check: --manifest <dosya> gerekli.");
            return 2;
        }
        var current = options.GetValueOrDefault("current");
        try
        {
            var verified = ManifestVerifier.Verify(File.ReadAllText(file), keyRing, new ManifestVerifyOptions
            {
                Component = options.GetValueOrDefault("component"),
                DeviceChannel = options.GetValueOrDefault("channel"),
                CurrentVersion = current,
                RequireNewer = current is not null,
            });
            Console.WriteLine($"Güncelleme var: {verified.Payload.Component} {current ?? "-"} → {verified.Payload.Version}");
            return UpdateAvailable;
        }
        catch (UpdateRejectedException e) when (e.Code == "not_newer")
        {
            Console.WriteLine("Güncel: " + e.Message);
            return 0;
        }
        catch (UpdateRejectedException e)
        {
            Console.Error.WriteLine($"Manifest reddedildi ({e.Code}): {e.Message}");
            return 1;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("Manifest okunamadı: " + e.Message);
            return 1;
        }
    }

    /// <summary>
    /// One updater run under the run lock: recovery, install folder policy, database request, client
    /// packages (UpdateRunner), then the carried updater is staged for the next switch.
    /// </summary>
    private static async Task<int> RunUpdatesAsync(UpdatePaths paths)
    {
        var log = new FileUpdateLog(paths.LogsDirectory);
        try
        {
            using var runLock = UpdaterRunLock.TryAcquire(UpdaterRunLock.LockFile(paths), TimeSpan.FromSeconds(30), log.Warn);
            if (runLock is null)
            {
                log.Info("Başka bir güncelleyici çalışıyor; çıkılıyor.");
                return 0;
            }

            var ring = UpdateKeyRing.Production();
            var processes = new ProcessInspector();
            var database = new ServerProgramDatabaseTool(log);
            var serverExe = Path.Combine(paths.ComponentDirectory(UpdateFormat.ComponentServer),
                UpdatePaths.ComponentExe(UpdateFormat.ComponentServer));
            var applier = new UpdateApplier(paths, ring, new WindowsServiceControl(processes, serverExe), processes, database,
                new ServerHealthProbe(ServerHealthProbe.LocalServer), new WindowsAuthenticodeVerifier(), new ApplierOptions(), log);
            var guard = new WindowsInstallFolderGuard();
            var runner = new UpdateRunner(paths, applier, ring, log, LanUpdateSource.FromClientDefaults(paths, log),
                guard: guard, databaseRequests: new DatabaseRequestHandler(paths, database, log));
            var results = await runner.RunAsync();

            if (!runner.SecurityHold)
            {
                var self = UpdaterSelfUpdate.Stage(paths, new UpdaterSelfUpdateOptions { Ring = ring, Guard = guard, Log = log.Info });
                log.Info("Güncelleyici: " + self.Detail);
                if (self.Outcome == UpdaterSelfUpdateOutcome.Failed && self.Code == "updater_unverified")
                    UpdaterSelfUpdate.ReportSecurity(paths, self.Code, self.Detail, log.Warn);
            }
            return results.Any(r => UpdateOutcome.IsFailure(r.Outcome)) ? 1 : 0;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            log.Error("Güncelleyici çalışması başarısız", e);
            return 1;
        }
    }

    private static async Task<int> RelaunchAsync(UpdatePaths paths, string? fromVersion)
    {
        var log = new FileUpdateLog(paths.LogsDirectory);
        var relauncher = new DesktopRelauncher(paths, new ProcessInspector(), exe =>
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                return process is not null;
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                log.Warn("Kasa programı başlatılamadı: " + e.Message);
                return false;
            }
        }, log);
        var outcome = await relauncher.RunAsync(fromVersion);
        return outcome is RelaunchOutcome.StillRunning or RelaunchOutcome.StartFailed ? 1 : 0;
    }

    /// <summary>Install and data roots from the options; otherwise the updater's own Tools\Updater place, then the defaults.</summary>
    private static UpdatePaths Paths(IReadOnlyDictionary<string, string> options)
    {
        var defaults = new UpdatePaths();
        return new UpdatePaths
        {
            InstallRoot = options.GetValueOrDefault("install-root")
                ?? InstallRootCheck.FromUpdaterDirectory(AppContext.BaseDirectory) ?? defaults.InstallRoot,
            ProgramDataRoot = options.GetValueOrDefault("data-root") ?? defaults.ProgramDataRoot,
        };
    }

    /// <summary>"--name value" pairs after the command.</summary>
    private static Dictionary<string, string> ParseOptions(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i += 2)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal) || i + 1 >= args.Length)
                throw new ArgumentException("Geçersiz seçenek: " + args[i]);
            options[args[i][2..]] = args[i + 1];
        }
        return options;
    }

    private static void Usage() => Console.Error.WriteLine(
        """
        Kullanım: Galvotec.Updater <komut> [seçenekler]
          run [--install-root <yol>] [--data-root <yol>]   hazır güncellemeleri uygular (zamanlanmış görev)
          apply --install-root <yol> --data-root <yol>     run ile aynı (sunucunun başlatması)
          check --manifest <dosya> [--current <sürüm>] [--component <ad>] [--channel <kanal>]
                                                         10 güncelleme var, 0 güncel, 1 reddedildi
          relaunch [--from <sürüm>]                      güncellemeden sonra kasa programını yeniden açar
          selftest                                       öz test (0 geçti, 1 kaldı)
        """);
}
