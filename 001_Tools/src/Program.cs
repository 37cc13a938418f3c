/*
 * Dispatches the setup tool's command line: options are parsed, a log is opened in the chosen log
 * directory, and one command handler runs, with its integer result becoming the process exit code
 * (2 for missing arguments or bad options, 3 for a refused platform, 1 when an exception escapes,
 * otherwise whatever the handler returns). ConfigureServerAsync runs the server steps in a fixed
 * order: database, mixed mode, SQL login, protected secrets, trusted target, permissions, service
 * startup settings, migration, then service start and health polling. Most of its non-essential
 * failures are downgraded to warnings. RepairPermissions repeats the permission steps and then
 * uses ResolveInstallRoot and UpdaterRepairOptions to repair and ready the updater, relaunching
 * this executable detached for recovery. The remaining helpers cover purge, the admin-pin marker,
 * health waiting, launching the uninstaller and child processes whose output streams into the same
 * log.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.ServiceProcess;
using Galvotec.Setup.Tools;
using Microsoft.Win32;
using Galvotec.Update;

// GALVOTEC Kurulum Yapılandırma Aracı.
//
// Amaç: veritabanı ve sır kurulumunu makineden bağımsız, tekrar edilebilir bir adıma indirgemek.
// MSI kurulumu bu aracı çağırır; elle onarım için de kullanılabilir:
//
//   Galvotec.Setup.Tools configure-server  [--sql-instance localhost\KOD16POS] ...
//   Galvotec.Setup.Tools pair-client  --mode main|terminal ...
//   Galvotec.Setup.Tools start-service | stop-service | uninstall-service | install-service
//   Galvotec.Setup.Tools repair-permissions | wait-health | set-admin-pin | seed-user

partial class Program
{
    static async Task<int> Main(string[] args)
    {
        // Called before parsing or logging, so it is in place before any other step of the tool
        // runs.
        DllSearchHardening.Apply();

        if (args.Length == 0 || args[0] is "-h" or "--help" or "/?")
        {
            PrintUsage();
            // Running with no arguments is treated as a usage error (exit 2), while an explicit
            // help request exits 0.
            return args.Length == 0 ? 2 : 0;
        }

        SetupOptions o;
        try
        {
            // A parse exception is reported on stderr with the usage text and mapped to exit code
            // 2; no log exists yet because the log directory itself comes from the parsed options.
            o = SetupOptions.Parse(args);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Hata: " + ex.Message);
            PrintUsage();
            return 2;
        }

        using (var log = new Log(o.LogDir))
        {
            // updater-recover runs quietly: the startup line and the success line are not written,
            // but warnings, errors and the nonzero-code warning still are.
            var quiet = o.Command == SetupCommand.UpdaterRecover;
            if (!quiet)
            {
                log.Info($"Komut: {o.Command} (sürüm {typeof(SetupOptions).Assembly.GetName().Version})");
            }

            // The log is opened first so that even this platform refusal leaves a record in the
            // log directory.
            // GALVOTEC_SETUP_ANY_OS=1 lets a development machine run the commands; those that need SQL
            // Server, DPAPI or the service manager then fail in their own step.
            if (!OperatingSystem.IsWindows() && Environment.GetEnvironmentVariable("GALVOTEC_SETUP_ANY_OS") != "1")
            {
                log.Err("Bu araç yalnız Windows'ta çalışır (SQL Server + DPAPI + Windows Service).");
                return 3;
            }

            // Handlers either return an exit code or signal failure by throwing; the catch below
            // turns any escaped exception into exit code 1 after logging both the message and the
            // full exception text.
            try
            {
                var code = 0;
                switch (o.Command)
                {
                    case SetupCommand.ConfigureServer:
                        await ConfigureServerAsync(o, log);
                        break;
                    case SetupCommand.PairClient:
                    case SetupCommand.ConfigureTerminal:
                        // pair-client and configure-terminal share one handler; ClientPairing
                        // reads the mode from the options.
                        code = await new ClientPairing(o, log).PairAsync();
                        break;
                    case SetupCommand.SeedUser:
                        code = new ClientPairing(o, log).SeedUser();
                        break;
                    case SetupCommand.TuneSql:
                        new SqlSetup(o, log).TuneMemory();
                        break;
                    case SetupCommand.SetAdminPin:
                        SetAdminPin(o, log);
                        break;
                    case SetupCommand.WaitHealth:
                        await WaitForHealthAsync(o, log);
                        break;
                    case SetupCommand.InstallService:
                        new ServiceSetup(log).Install(o.ServerExe, o.DataDir, o.SecretsDir);
                        break;
                    case SetupCommand.UninstallService:
                        new ServiceSetup(log).Uninstall(o.StopTimeoutSeconds);
                        break;
                    case SetupCommand.StartService:
                        // Start always gets a fixed 60-second timeout, whereas stop, uninstall and
                        // purge use the --timeout option.
                        new ServiceSetup(log).Start(timeoutSeconds: 60);
                        break;
                    case SetupCommand.StopService:
                        new ServiceSetup(log).Stop(o.StopTimeoutSeconds);
                        break;
                    case SetupCommand.Purge:
                        code = Purge(o, log);
                        break;
                    case SetupCommand.RepairPermissions:
                        code = RepairPermissions(o, log);
                        break;
                    case SetupCommand.OpenUninstall:
                        code = OpenUninstall(log);
                        break;
                    case SetupCommand.UpdaterRecover:
                        code = await UpdaterRecover(o, log);
                        break;
                }

                if (code == 0)
                {
                    if (!quiet)
                    {
                        log.Ok("Komut tamamlandı.");
                    }
                }
                else
                {
                    // A nonzero code from a handler is logged as a warning, not an error, and
                    // returned unchanged as the process exit code.
                    log.Warn($"Komut uyarıyla bitti (çıkış {code}).");
                }

                return code;
            }
            catch (Exception ex)
            {
                log.Err(ex.Message);
                log.Info(ex.ToString());
                return 1;
            }
        }
    }

    // ---------------------------------------------------------------- configure-server

    /// <summary>
    /// Sunucu tarafı baştan sona: veritabanı → Mixed Mode → uygulama SQL kullanıcısı →
    /// bağlantı dizesi + JWT anahtarı (DPAPI) → güvenilir hedef → migration → servis → sağlık.
    /// Tekrar çağrı sır/parolayı zaten varsa yeniden üretmez (--force hariç).
    /// </summary>
    internal static async Task ConfigureServerAsync(SetupOptions o, Log log)
    {
        var sql = new SqlSetup(o, log);

        // 1) Veritabanı. 2) Mixed Mode.
        sql.EnsureDatabase();
        sql.EnsureMixedMode();

        // 3) Uygulama SQL oturumu + bağlantı dizesi (DPAPI).
        var hasProtectedConnection = Secrets.Exists(o.SecretsDir, "connection-string");
        // EnsureAppLogin is told whether a protected connection string already exists; a non-null
        // return is a password produced in this run, which is why it forces the connection string
        // to be rewritten below.
        var protectedPassword = sql.EnsureAppLogin(hasProtectedConnection);
        sql.TuneMemory();
        // The connection string is rewritten when a password came back, when none is stored yet,
        // or when --force is combined with integrated security; otherwise the existing protected
        // value is kept.
        if (protectedPassword != null || !hasProtectedConnection || (o.Force && o.UseIntegratedSecurity))
        {
            Secrets.Protect(o.SecretsDir, "connection-string",
                sql.BuildAppConnectionString(protectedPassword ?? ""));
            log.Ok("Bağlantı dizesi DPAPI (LocalMachine) ile şifrelendi.");
        }
        else
        {
            log.Info("Bağlantı dizesi zaten var (atlandı, --force ile yenilenir).");
        }

        // 4) JWT imza anahtarı (DPAPI).
        if (o.Force || !Secrets.Exists(o.SecretsDir, "jwt-key"))
        {
            // Only --force replaces an existing signing key; otherwise a key is generated just
            // once, when none is stored.
            Secrets.Protect(o.SecretsDir, "jwt-key", Secrets.NewRandomKeyBase64(48));
            log.Ok("JWT imza anahtarı üretildi ve DPAPI ile şifrelendi.");
        }
        else
        {
            log.Info("JWT anahtarı zaten var (atlandı).");
        }

        // 5) Güvenilir veritabanı hedefi (uygulama içi geri yükleme için).
        try
        {
            // Recording may throw for a rejected target or for denied registry access; those three
            // exception types become a warning so setup continues, while any other exception still
            // aborts the command.
            var target = TrustedDatabaseTarget.Record(
                new WindowsInstallRegistry(),
                new DatabaseTarget(o.SqlInstance, o.Database));
            log.Ok($"Güvenilir veritabanı hedefi: HKLM\\SOFTWARE\\GALVOTEC\\Adisyon\\Kurulum ({target.Instance} / {target.Database}).");
        }
        catch (Exception ex) when (ex is UntrustedDatabaseTargetException or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            // Kurulum yine de tamamlansın.
            log.Warn("Güvenilir veritabanı hedefi yazılamadı (uygulama içi geri yükleme bu kayıt olmadan " +
                     "çalışmaz; çevrimdışı 'restore' çalışır): " + ex.Message);
        }

        // 6) Veri klasörü + veri kökü izinleri + yedek klasörü SQL izni + lisans durum anahtarı.
        Directory.CreateDirectory(o.DataDir);
        // The data directory is created before the permission steps that follow; each of those
        // three steps has its own try, so one failure does not skip the others.
        try
        {
            HostAccess.RepairDataRoot(Paths.ProgramDataRoot, "Kod16PosServer", log);
        }
        catch (Exception ex)
        {
            // Kurulumu durdurmamalı; günlüğe düşüp devam et.
            log.Warn("Veri kökü izinleri yenilenemedi: " + ex.Message);
        }

        // A null result is taken to mean SQL Server runs on another machine, so no backup-folder
        // grant is attempted.
        var localSql = SqlSetup.LocalServiceNameFor(o.SqlInstance);
        if (localSql != null)
        {
            try
            {
                HostAccess.GrantSqlBackupAccess(Path.Combine(o.DataDir, "backups"), localSql, log);
            }
            catch (Exception ex)
            {
                log.Warn("Yedek klasörü izni verilemedi (yedekler başarısız olur): " + ex.Message);
            }
        }
        else
        {
            log.Info("SQL bu bilgisayarda değil: yedek klasörü izni atlandı " +
                     "(uzak SQL yedeği kendi diskine yazar).");
        }

        try
        {
            HostAccess.EnsureLicenseStateKey("Kod16PosServer", log);
        }
        catch (Exception ex)
        {
            log.Warn("Lisans durum anahtarı izni verilemedi: " + ex.Message);
        }

        // 7) Servis başlatma ayarı.
        if (ServiceSetup.Exists())
        {
            try
            {
                // Receives the same local SQL service name, which may be null.
                new ServiceSetup(log).ApplyStartupConfiguration(localSql);
            }
            catch (Exception ex)
            {
                log.Warn("Servis başlatma ayarı uygulanamadı: " + ex.Message);
            }
        }

        // 8) Migration.
        if (o.SkipMigrate)
        {
            log.Warn("--skip-migrate: migration atlandı.");
        }
        else
        {
            // Without --migrate-exe the server executable is run with the single argument
            // 'migrate' and --migrate-args is ignored; with it, --migrate-args is passed as given,
            // or an empty line if absent.
            var exe = string.IsNullOrWhiteSpace(o.MigrateExe) ? o.ServerExe : o.MigrateExe;
            var args = string.IsNullOrWhiteSpace(o.MigrateExe) ? "migrate" : o.MigrateArgs ?? "";

            // A missing executable aborts the whole command by exception, unlike the permission
            // steps above.
            if (!File.Exists(exe))
            {
                throw new FileNotFoundException("Migration için sunucu exe bulunamadı: " + exe, exe);
            }

            log.Info("Migration çalıştırılıyor: " + exe + " " + args);
            // The directories reach the child as environment variables whose double-underscore
            // names .NET environment configuration maps to Pos:DataDirectory and
            // Pos:SecretsDirectory; RunProcess throws on a nonzero exit, so a failed migration
            // stops the command before the service is started.
            RunProcess(exe, args, log, new Dictionary<string, string>
            {
                ["Pos__DataDirectory"] = o.DataDir,
                ["Pos__SecretsDirectory"] = o.SecretsDir
            });
            log.Ok("Migration uygulandı.");
        }

        // 9) Servis + sağlık.
        if (o.StartServiceAfterConfigure && ServiceSetup.Exists())
        {
            try
            {
                new ServiceSetup(log).Start(timeoutSeconds: 60);
            }
            catch (Exception ex)
            {
                log.Warn("Servis başlatılamadı: " + ex.Message +
                         " (Olay Görüntüleyici ve %ProgramData%\\GALVOTEC\\data\\logs).");
            }

            // soft: true turns a health timeout into a warning, so an unresponsive server does not
            // fail configure-server.
            await WaitForHealthAsync(o, log, soft: true);
        }
        else if (o.StartServiceAfterConfigure)
        {
            log.Warn("Servis kayıtlı değil (Kod16PosServer); başlatma atlandı. " +
                     "MSI ile kurun ya da 'install-service' çalıştırın.");
        }
    }

    /// <summary>
    /// Kurulum programı önbellekte ise kaldırma sihirbazını aç yoksa Yüklü uygulamalar'ı.
    /// </summary>
    internal static int OpenUninstall(Log log)
    {
        // Both the 64-bit and 32-bit registry views are searched; the first matching entry whose
        // cached installer file exists is used and the method returns there.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var uninstall = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (uninstall == null)
            {
                continue;
            }

            foreach (var sub in uninstall.GetSubKeyNames())
            {
                using var app = uninstall.OpenSubKey(sub);
                var name = app?.GetValue("DisplayName") as string;
                // Entries are matched by a case-insensitive display-name prefix; entries without a
                // DisplayName string are skipped.
                if (name == null
                    || !name.StartsWith("Pelrito", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only entries whose BundleCachePath points at an existing file are usable; others
                // fall through to the next entry.
                var bundleCache = app!.GetValue("BundleCachePath") as string;
                if (bundleCache == null || !File.Exists(bundleCache))
                {
                    continue;
                }

                log.Info("Kaldırma ekranı açılıyor: " + name);
                // The cached installer is started with /uninstall through the shell and not
                // awaited; 0 is returned as soon as it launches.
                var startInfo = new System.Diagnostics.ProcessStartInfo(bundleCache, "/uninstall")
                {
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(startInfo);
                return 0;
            }
        }

        log.Warn("Kurulum programı önbellekte bulunamadı; Windows 'Yüklü uygulamalar' açılıyor " +
                 "(Pelrito > Kaldır).");
        // With no usable cache in either view, the Settings installed-apps page is opened through
        // its ms-settings URI, which needs shell execution; this path also returns 0.
        var ms = new System.Diagnostics.ProcessStartInfo("ms-settings:appsfeatures")
        {
            UseShellExecute = true
        };
        System.Diagnostics.Process.Start(ms);
        return 0;
    }

    /// <summary>Kurulum dışı (Tools ağacı sınırının dışında) çalıştırmada kurulum kökünü TAHMİN ETMEZ.</summary>
    internal static UpdatePaths? ResolveInstallRoot(Log log)
    {
        // The root is derived only from where this tool is running; a null result means the tool
        // is not inside the expected Tools\SetupTools layout.
        var root = InstallRootCheck.FromSetupToolsDirectory(AppContext.BaseDirectory);
        // problem is set either for that layout failure or for whatever InstallRootCheck.Problem
        // reports about a found root; in both cases null is returned and the caller leaves the
        // updater and install folder untouched.
        var problem = root is null
            ? "araç kurulu düzende çalışmıyor (" + AppContext.BaseDirectory
              + "; beklenen {kök}\\Tools\\SetupTools)"
            : InstallRootCheck.Problem(root);
        if (problem is not null)
        {
            log.Warn("Kurulum kökü doğrulanamadı; güncelleyiciye ve kurulum klasörü izinlerine dokunulmadı: "
                     + problem);
            return null;
        }

        // root is non-null here because a null root always yields a problem above.
        return new UpdatePaths { InstallRoot = root!, ProgramDataRoot = Paths.ProgramDataRoot };
    }

    /// <summary>Güncelleyici onarımının seçenekleri.</summary>
    internal static UpdaterSelfUpdateOptions UpdaterRepairOptions(UpdatePaths paths, Log log)
    {
        // Caches the result of EnsureRecoveryAction across BeforeSwitch calls; a call refused by
        // the lock check returns false without touching this cache.
        var taskReady = default(bool?);

        return new UpdaterSelfUpdateOptions
        {
            Ring = UpdateKeyRing.Production(),
            Guard = new WindowsInstallFolderGuard(true, null, null),
            Log = log.Info,
            BeforeSwitch = () =>
            {
                // Güncelleyici EXE'si kilitliyse değişime geçilmez.
                if (FileLockInspector.FindLockers(new[] { Path.Combine(
                        UpdaterSelfUpdate.TargetDirectory(paths.InstallRoot), "Galvotec.Updater.exe") })
                    .Count > 0)
                {
                    return false;
                }

                // The first call that passes the lock check runs EnsureRecoveryAction, giving it a
                // check for an existing recovery action and an installer that logs through
                // SetupUpdateLog; the stored result, true or false, is returned by every later
                // call.
                return taskReady ??= UpdaterTaskBridge.EnsureRecoveryAction(
                    paths.InstallRoot, UpdaterScheduledTask.HasRecoveryAction,
                    exe => UpdaterScheduledTask.Install(exe, new SetupUpdateLog(log)), log.Info, paths);
            }
        };
    }

    /// <summary>
    /// Repeats configure-server's three permission steps while counting failures, then repairs the
    /// install folder and updater; only the first three steps affect the exit code, which is 1 if
    /// any of them failed.
    /// </summary>
    static int RepairPermissions(SetupOptions o, Log log)
    {
        var problems = 0;

        try
        {
            HostAccess.RepairDataRoot(Paths.ProgramDataRoot, "Kod16PosServer", log);
        }
        catch (Exception ex)
        {
            problems++;
            log.Warn("Veri kökü izinleri yenilenemedi: " + ex.Message);
        }

        var localSql = SqlSetup.LocalServiceNameFor(o.SqlInstance);
        if (localSql != null)
        {
            try
            {
                HostAccess.GrantSqlBackupAccess(Path.Combine(o.DataDir, "backups"), localSql, log);
            }
            catch (Exception ex)
            {
                problems++;
                log.Warn("Yedek klasörü izni verilemedi: " + ex.Message);
            }
        }

        try
        {
            HostAccess.EnsureLicenseStateKey("Kod16PosServer", log);
        }
        catch (Exception ex)
        {
            problems++;
            log.Warn("Lisans durum anahtarı izni verilemedi: " + ex.Message);
        }

        // The success line reflects only the three steps above; the updater stage below can still
        // log warnings.
        if (problems == 0)
        {
            log.Ok("İzinler onarıldı.");
        }

        // Kurulum klasörü izinleri + taşınan güncelleyicinin doğrulanıp hazırlanması.
        try
        {
            // A null result means the install root could not be confirmed; ResolveInstallRoot has
            // already logged why, and the updater stage is skipped.
            var paths = ResolveInstallRoot(log);
            if (paths is not null)
            {
                var (result, updaterReady) = UpdaterSelfUpdate.RepairPermissionsBridge(
                    paths, UpdaterRepairOptions(paths, log));
                // Only an updater_unverified failure is reported through ReportSecurity; other
                // outcomes produce no extra report here.
                if (result.Outcome == UpdaterSelfUpdateOutcome.Failed
                    && result.Code == "updater_unverified")
                {
                    UpdaterSelfUpdate.ReportSecurity(paths, result.Code,
                        result.Detail ?? "taşınan güncelleyici doğrulanamadı.", log.Warn);
                }

                // When the updater is reported ready, this same executable is started detached
                // with updater-recover --wait 600 so recovery runs apart from this process; if the
                // process path is unknown, no relaunch happens.
                if (updaterReady)
                {
                    var selfExe = Environment.ProcessPath;

                    if (selfExe != null)
                    {
                        DetachedProcess.TryStart(selfExe, "updater-recover --wait 600", log.Info);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            log.Warn("Güncelleyici yenilenemedi: " + ex.Message);
        }

        return problems != 0 ? 1 : 0;
    }

    /// <summary>
    /// TAM KALDIR: veri klasörü + sırlar + YEDEKLER + günlükler silinir.
    /// Veritabanı yalnız --drop-database ile düşürülür.
    /// </summary>
    static int Purge(SetupOptions o, Log log)
    {
        // Without --yes nothing is touched and exit code 2 is returned.
        if (!o.Yes)
        {
            log.Err("TAM KALDIR geri alınamaz: veri klasörü, sırlar, yedekler ve günlükler silinir. " +
                    "Onay için --yes verin.");
            return 2;
        }

        log.Warn("TAM KALDIR başladı: %ProgramData%\\GALVOTEC (veri, sırlar, YEDEKLER, günlükler) siliniyor.");

        // The service is stopped before the database and files it uses are removed; an exception
        // from Stop ends the purge before anything is deleted.
        new ServiceSetup(log).Stop(o.StopTimeoutSeconds);

        // Dropping the database is opt-in and best effort: a failure is only a warning, and file
        // deletion still proceeds.
        if (o.DropDatabase)
        {
            try
            {
                new SqlSetup(o, log).DropDatabaseAndLogin();
            }
            catch (Exception ex)
            {
                log.Warn("Veritabanı silinemedi (SQL kapalı/erişim yok olabilir): " + ex.Message);
            }
        }

        var root = Paths.ProgramDataRoot;
        var failed = 0;
        if (Directory.Exists(root))
        {
            // Each top-level entry is deleted separately, so one entry that cannot be removed does
            // not stop the rest; failures are counted and logged.
            foreach (var entry in Directory.EnumerateFileSystemEntries(root))
            {
                try
                {
                    if (Directory.Exists(entry))
                    {
                        Directory.Delete(entry, recursive: true);
                    }
                    else
                    {
                        File.Delete(entry);
                    }

                    log.Info("Silindi: " + entry);
                }
                catch (Exception ex)
                {
                    failed++;
                    log.Warn($"Silinemedi: {entry} ({ex.Message})");
                }
            }

            // Klasörü kendisini de sil (boşsa).
            try
            {
                // A non-recursive delete removes the root only when every entry above was removed.
                Directory.Delete(root, recursive: false);
            }
            catch
            {
                // Dolu ya da korunan (üstte "silinemedi" günlüğü) — olduğu gibi bırak.
            }
        }

        // failed only decides whether the completion line is logged; the method returns 0 either
        // way.
        if (failed == 0)
        {
            log.Ok("TAM KALDIR tamamlandı.");
        }
        return 0;
    }

    // ---------------------------------------------------------------- set-admin-pin (idempotent işaret)

    /// <summary>
    /// Yönetici PIN'i ilk açılış sihirbazında belirlenir; bu komut bunu idempotent olarak
    /// bir işaret dosyasıyla işaretler.
    /// </summary>
    static void SetAdminPin(SetupOptions o, Log log)
    {
        // The marker file's presence is the only state kept; it holds the UTC write time in
        // round-trip 'o' format, and --force overwrites an existing marker with a new timestamp.
        var state = Paths.StateDir;
        Directory.CreateDirectory(state);

        var marker = Path.Combine(state, "admin-pin.set");
        if (File.Exists(marker) && !o.Force)
        {
            log.Info("Yönetici PIN'i daha önce belirlenmiş (atlandı).");
            return;
        }

        File.WriteAllText(marker, DateTime.UtcNow.ToString("o"));
        log.Ok("Yönetici PIN belirleme ilk açılış sihirbazına bırakıldı (işaretlendi).");
    }

    // ---------------------------------------------------------------- wait-health

    /// <summary>
    /// Sunucunun /health ucunun başarılı yanıt vermesini bekler; sertifika doğrulanmaz.
    /// </summary>
    internal static async Task WaitForHealthAsync(SetupOptions o, Log log, bool soft = false)
    {
        // A null result from NormalizeUrl falls back to the local default address; trailing
        // slashes are trimmed so '/health' is joined with exactly one slash.
        var server = ClientPairing.NormalizeUrl(o.ServerBaseUrl) ?? "https://localhost:5150";
        var url = server.TrimEnd('/') + "/health";

        using var http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        });
        // One attempt takes at most 5 s plus a 2 s pause, about 7 s per cycle; the deadline is
        // only checked between attempts, so with --health-timeout 120 a last attempt starting just
        // before 120 s can end up to 5 s later.
        http.Timeout = TimeSpan.FromSeconds(5);

        var deadline = DateTime.UtcNow.AddSeconds(o.HealthTimeoutSeconds);
        log.Info($"Sunucu sağlık kontrolü bekleniyor: {url} (en çok {o.HealthTimeoutSeconds} sn)");

        while (DateTime.UtcNow < deadline)
        {
            try
            {
                // Any success status counts, not only 200; non-success responses and exceptions
                // both lead to another attempt.
                var response = await http.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    log.Ok("Sunucu sağlıklı (/health 200).");
                    return;
                }
            }
            catch
            {
                // Servis henüz başlamadı/dinlemiyor — beklemeye devam.
            }

            await Task.Delay(TimeSpan.FromSeconds(2));
        }

        var msg = "Sunucu sağlık kontrolü süre aşımına uğradı.";
        // In soft mode a timeout only warns; otherwise TimeoutException propagates, which Main
        // turns into exit code 1 for wait-health.
        if (soft)
        {
            log.Warn(msg + " (Servis sonradan başlayabilir; kurulum sürdürüldü.)");
            return;
        }

        throw new TimeoutException(msg);
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>Alt süreç çalıştırır; stdout/stderr günlüğe akıtılır.</summary>
    internal static void RunProcess(string exe, string argsLine, Log log,
        IDictionary<string, string>? env = null)
    {
        // Both streams are redirected and read asynchronously, so neither pipe can fill up and
        // block the child; stdout lines are logged as info and stderr lines as warnings.
        var startInfo = new System.Diagnostics.ProcessStartInfo(exe, argsLine)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // Entries are added to the environment the child inherits, overriding variables of the
        // same name.
        if (env != null)
        {
            foreach (var kv in env)
            {
                startInfo.Environment[kv.Key] = kv.Value;
            }
        }

        using var process = System.Diagnostics.Process.Start(startInfo)
                            ?? throw new InvalidOperationException("Başlatılamadı: " + exe);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) log.Info(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) log.Warn(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The parameterless WaitForExit blocks without a timeout and, with asynchronous readers
        // attached, also waits until the redirected streams are drained, so trailing output is
        // still logged.
        process.WaitForExit();

        // Any nonzero exit code is raised as an exception; this is how a failed migration stops
        // configure-server.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"İşlem başarısız (çıkış {process.ExitCode}): {exe}");
        }
    }

    /// <summary>
    /// Usage text goes to stdout, while Main writes the parse error itself to stderr.
    /// </summary>
    static void PrintUsage()
    {
        Console.WriteLine(
            @"
GALVOTEC Adisyon — Kurulum Yapılandırma Aracı

Kullanım:
  Galvotec.Setup.Tools <komut> [seçenekler]

Komutlar (MSI kurulumu bunları kendisi çağırır; elle onarım için de kullanılabilir):
  configure-server     Veritabanı + karma kip + SQL kullanıcısı + sırlar + bellek + migration + servis başlat + sağlık
  pair-client          Desktop varsayılanı: --mode main (otomatik parmak izi) | --mode terminal --server-url <adres> [--fingerprint <SHA-256>]
  seed-user            Oturumdaki kullanıcının Desktop ayarını (yoksa) eşleşmiş varsayılandan yazar (yönetici gerekmez)
  start-service        Servisi başlatır
  stop-service         Servisi zarifçe durdurur, en çok --timeout sn bekler (varsayılan 60)
  install-service      ELLE ONARIM: servis kaydı + kurtarma eylemleri + gecikmeli başlatma + ortam
  uninstall-service    ELLE ONARIM: servisi kaldırır
  tune-sql             SQL Express max server memory ayarı
  wait-health          /health bekler
  set-admin-pin        İlk yönetici PIN durumu (idempotent işaret)
  repair-permissions   Yalnız izin onarımı: veri kökü DACL + yedek klasörü SQL izni + lisans anahtarı (veritabanı/servis değişmez);
                       kurulum klasörü yazılabilirse izinlerini onarır; taşınan güncelleyiciyi doğrulayıp hazırlar
  updater-recover      Güncelleyici klasörü değişimini tamamlar ya da geri alır (görevin ilk eylemi); --wait <sn> ile bekler (değişim yardımcısı)
  purge --yes          TAM KALDIR: %ProgramData%\GALVOTEC (veri, sırlar, YEDEKLER, günlükler) silinir; --drop-database ile veritabanı da

Seçenekler:
  --sql-instance <ad>     Varsayılan: localhost\KOD16POS
  --database <ad>         Varsayılan: Kod16Pos
  --app-login <ad>        Varsayılan: kod16pos_app
  --sql-user              SQL oturumu (rastgele parola, karma kip, sa kapalı) — kurulumun kullandığı, önerilen
  --migrate-exe <yol>     Varsayılan: sunucu exe + 'migrate'
  --migrate-args <arg>    --migrate-exe ile birlikte
  --skip-migrate          Migration'ı atla
  --no-start              configure-server sonunda servisi başlatma
  --server-url <url>      Varsayılan: https://localhost:5150 (ek terminalde ana kasa adresi; '192.168.1.10' yeterli)
  --mode main|terminal    pair-client kipi
  --fingerprint <hex>     Ek terminal: ana kasa sertifikasının SHA-256 parmak izi
  --health-timeout <sn>   Varsayılan: 120
  --timeout <sn>          stop-service/purge bekleme süresi (varsayılan 60)
  --data-dir <yol>        Sunucu veri klasörü. Varsayılan: %ProgramData%\GALVOTEC\data
  --secrets-dir <yol>     Varsayılan: %ProgramData%\GALVOTEC\secrets
  --client-dir <yol>      Varsayılan: %ProgramData%\GALVOTEC\client
  --server-exe <yol>      Varsayılan: {kurulum kökü}\Server\Galvotec.Pos.Server.exe (%ProgramFiles%\Lokmo)
  --sql-max-mem <mb>      0 = otomatik (RAM'e göre 512/1024/2048)
  --log-dir <yol>         Varsayılan: %ProgramData%\GALVOTEC\logs
  --force                 Var olan sır/parolayı yenile
  --wait <sn>             updater-recover: güncelleyici kapanana kadar yeniden deneme süresi (varsayılan 0)
  --after-pid <no>        updater-recover: önce bu sürecin bitmesini bekle (görev tanımı ancak o zaman yenilenir)
");
    }
}
