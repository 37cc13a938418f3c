/*
 * Applies verified updates to client components and, at startup, undoes updates that were left
 * half-finished, using the injected service, process, database, health and file-swap helpers. A
 * client apply verifies the manifest, defers if the program is running, stages the package into a
 * new directory, writes a Prepared journal, swaps the directories, marks the journal Committed and
 * then records the installed state. Recovery reads each component's journal and, for any journal
 * that is not terminal, deletes the staging directory and then either rolls the server back or
 * puts back the client's previous directory. The per-component journal, the installed-state file
 * and the saved manifests are the persisted state these paths share.
 */
namespace Galvotec.Update;

/// <summary>
/// Güncelleme uygulayıcı. İstemci bileşenlerinde manifesti doğrular, paketi hazırlama kökünde kurar, dosyaları değiştirir
/// ve kurulu sürümü kaydeder. Açılışta yarım kalmış güncellemeleri geri alır. Sunucu geri alınırken hizmet hiçbir
/// durumda durdurulmuş bırakılmaz.
/// </summary>
public sealed class UpdateApplier
{
    public const string SafeRestoreVersion = "1.0.19";
    /// <summary>
    /// Result code that RecoverAsync reports when a server rollback stopped on a schema change
    /// instead of completing.
    /// </summary>
    public const string RollbackHaltedCode = "rollback_halted";

    private readonly UpdatePaths _paths;
    private readonly UpdateKeyRing _ring;
    private readonly IServiceControl _services;
    private readonly IProcessInspector _processes;
    private readonly IDatabaseTool _db;
    private readonly IHealthProbe _health;
    private readonly IAuthenticodeVerifier _authenticode;
    private readonly ApplierOptions _o;
    private readonly IUpdateLog _log;
    /// <summary>
    /// Performs the directory moves, reverts and deletions, each of which may throw
    /// UpdateLockedException when a directory stays locked.
    /// </summary>
    private readonly DirectorySwapper _swap;

    public UpdateApplier(UpdatePaths paths, UpdateKeyRing ring, IServiceControl services, IProcessInspector processes,
        IDatabaseTool db, IHealthProbe health, IAuthenticodeVerifier authenticode, ApplierOptions options, IUpdateLog log, DirectorySwapper? swapper = null)
    {
        _paths = paths; _ring = ring; _services = services; _processes = processes; _db = db;
        _health = health; _authenticode = authenticode; _o = options; _log = log;
        _swap = swapper ?? new DirectorySwapper(log);
        // Runs once at construction, so the state directory is prepared before any journal or
        // installed-state file is written through this instance.
        SecureDirectory.EnsureSystemOnly(paths.SystemStateDirectory);
    }

    /// <summary>
    /// Resolves both paths to full form and appends a separator to the root, so that root C:\a
    /// matches C:\a\b but not C:\ab; the comparison ignores case, and a null or empty path gives
    /// false.
    /// </summary>
    private static bool IsUnder(string root, string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        string full = Path.GetFullPath(path);
        string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Time comes from the options clock, so every step, journal and result timestamp follows
    /// whatever clock was injected.
    /// </summary>
    private DateTimeOffset Now => _o.Clock();

    // ---------------- sunucu ----------------

    /// <summary>Sunucuyu önceki sürüme geri alır; şema eklemeli olmayan biçimde değiştiyse geri alma durdurulur. Hizmet her durumda açık bırakılır.</summary>
    private async Task<RollbackOutcome> RollbackServerAsync(ApplyJournal journal, CancellationToken ct)
    {
        var steps = new List<ApplyStep>();
        // The RollingBack phase is saved before anything is touched, so an interruption from here
        // on is seen by the next recovery as a rollback in progress.
        journal = Advance(journal, ApplyPhase.RollingBack);
        bool dbRestored = false;

        // Each step is both collected for the result and written as a warning, with the detail
        // appended only when one is given.
        void Step(string name, string? detail = null)
        {
            steps.Add(new ApplyStep(name, Now, detail));
            _log.Warn("[sunucu/geri alma] " + name + (detail == null ? "" : ": " + detail));
        }

        // The database only matters when the update touched it and the backup file named in the
        // journal still exists on disk.
        bool needsDatabase = journal.DatabaseTouched && journal.BackupFile is not null && File.Exists(journal.BackupFile);
        // Example: with SafeRestoreSince at 2.0.0, FromVersion 2.1.0 gives true and FromVersion
        // 1.9.0 gives false, so only older versions get the schema special cases below.
        bool beyondExpand = UpdateVersion.Compare(journal.FromVersion, _o.SafeRestoreSince) >= 0;
        // Both flags need a touched database, a changed schema and a FromVersion below
        // SafeRestoreSince; an additive change keeps the new schema, while any other change halts,
        // and a version at or above the threshold falls through to a normal restore.
        bool keepExpanded = needsDatabase && !journal.SchemaUnchanged && !beyondExpand && journal.SchemaChangedExpandOnly;
        bool haltForExpand = needsDatabase && !journal.SchemaUnchanged && !beyondExpand && !journal.SchemaChangedExpandOnly;

        try
        {
            // The halt path neither stops the service nor reverts files; it only ensures the
            // service is started, so the new version stays in service on its schema.
            if (haltForExpand)
            {
                // Şema eklemeli olmayan biçimde değişti: eski sürüm yeni şemada başlatılmaz, yeni sürüm açık kalır.
                string schemaChange = journal.SchemaReported
                    ? (journal.SchemaBefore ?? "?") + " → " + (journal.SchemaAfter ?? "?")
                    : "bilinmiyor (migrate raporu yok)";
                string detail = $"GERİ ALMA DURDURULDU: şema eklemeli olmayan biçimde değişti ({schemaChange}) ve önceki sürüm ({journal.FromVersion ?? "?"}) veritabanı "
                              + $"yedeğini güvenle geri yükleyemiyor; yeni sürüm ({journal.ToVersion}) ve veritabanı yerinde bırakıldı, uyumsuz şemada eski sürüm başlatılmadı. "
                              + $"Pelrito destek gerekli (yedek: {Path.GetFileName(journal.BackupFile!)}).";
                Step("geri alma durduruldu", detail);
                _log.Error("[sunucu] " + detail);
                await TryStartAsync(ct);
                SaveJournal(journal with { Phase = ApplyPhase.RollbackHalted, UpdatedAt = Now });
                // Ok is false and Halted is true, which RecoverAsync turns into a failed result
                // with the rollback_halted code.
                return new RollbackOutcome(false, false, detail, steps, Halted: true);
            }

            if (_services.Exists(_o.ServiceName))
            {
                // A stop failure is recorded as a warning step and the rollback continues; only
                // cancellation leaves the method.
                try { await _services.StopAsync(_o.ServiceName, _o.StopTimeout, ct); Step("yeni sürüm durduruldu"); }
                catch (Exception ex) when (ex is not OperationCanceledException) { Step("durdurma uyarısı", ex.Message); }
            }

            string installDir = _paths.ComponentDirectory("server");
            string previousDir = _paths.PreviousDirectory("server");
            // Files are reverted only when a previous directory exists and the installed version
            // still equals the journal's target, meaning the new files are in place; otherwise the
            // directory is left as it is.
            if (Directory.Exists(previousDir) && UpdateVersion.Compare(_paths.InstalledVersion("server"), journal.ToVersion) == 0)
            {
                _swap.Revert(installDir, previousDir);
                Step("önceki dosyalar geri kondu");
            }

            if (needsDatabase && journal.SchemaUnchanged)
            {
                Step("veritabanı geri yüklenmedi", "şema değişmedi (" + journal.SchemaBefore + "); önceki sürüm aynı şemada çalışır (yedek yerinde duruyor)");
            }
            else if (keepExpanded)
            {
                Step("veritabanı geri yüklenmedi",
                    $"yalnız eklemeli şema değişikliği ({journal.SchemaBefore} → {journal.SchemaAfter}); önceki sürüm yeni şemada "
                    + "çalışır, eski sürümün geri yükleme komutu yedeği denetlemediği için çalıştırılmadı (yedek yerinde duruyor)");
            }
            else if (needsDatabase)
            {
                // Runs after the file revert, so the restore is done with the tools in the install
                // directory, which by then hold the previous version when the revert happened.
                await _db.RestoreAsync(installDir, journal.BackupFile!, ct);
                dbRestored = true;
                Step("veritabanı yedekten geri yüklendi", Path.GetFileName(journal.BackupFile!));
            }

            if (_services.Exists(_o.ServiceName)) await _services.StartAsync(_o.ServiceName, _o.StartTimeout, ct);
            // The health probe expects the version being returned to, with 0.0.0 when the journal
            // has no FromVersion.
            string toVersion = journal.FromVersion ?? "0.0.0";
            HealthProbeResult h = await _health.CheckAsync(toVersion, _o.HealthTimeout, ct);
            // An unhealthy probe is only recorded as a warning step; the journal is still closed
            // as RolledBack and Ok is true.
            Step(h.Healthy ? "önceki sürüm sağlıklı" : "önceki sürüm sağlık uyarısı", h.Detail);
            SaveJournal(journal with { Phase = ApplyPhase.RolledBack, UpdatedAt = Now });
            return new RollbackOutcome(true, dbRestored, h.Detail, steps);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Error("[sunucu] GERİ ALMA BAŞARISIZ", ex);
            await TryStartAsync(ct);
            return new RollbackOutcome(false, dbRestored, ex.Message, steps);
        }
    }

    /// <summary>
    /// Ok means the rollback ran to the end, DbRestored whether the backup was restored, and Halted
    /// marks the schema stop, which always comes with Ok false.
    /// </summary>
    private sealed record RollbackOutcome(
        bool Ok,
        bool DbRestored,
        string Detail,
        List<ApplyStep> Steps,
        bool Halted = false);

    // ---------------- istemci ----------------

    public async Task<ApplyResult> ApplyClientAsync(string component, string manifestFile, string packageFile, string? deltaBaseVersion, CancellationToken ct = default)
    {
        // Everything the result needs is captured first; to stays "?" until the manifest is
        // verified, so an early rejection reports an unknown target version.
        var steps = new List<ApplyStep>();
        var started = Now;
        string? installed = _paths.InstalledVersion(component);
        string current = _paths.ComponentDirectory(component);
        string staged = _paths.NewDirectory(component);
        string to = "?";

        // The local function reads to when it is called, so results returned after verification
        // carry the manifest's version.
        ApplyResult Result(string outcome, string? code, string detail) => new()
        {
            Component = component, FromVersion = installed, ToVersion = to,
            Outcome = outcome, Code = code, Detail = detail,
            StartedAt = started, FinishedAt = Now, Steps = steps
        };

        try
        {
            // Verification happens before any process check or file work, so a rejected manifest
            // leaves no staging directory or journal behind.
            VerifiedManifest manifest = VerifyFor(component, File.ReadAllText(manifestFile), installed);
            to = manifest.Payload.Version;
            string exe = Path.Combine(current, UpdatePaths.ComponentExe(component));
            // The wait is skipped when the grace period is zero or less, and the program is
            // checked again afterwards either way.
            if (_processes.IsRunning(exe) && _o.ClientExitGrace > TimeSpan.Zero)
            {
                _log.Info($"[{component}] program açık; çıkması {_o.ClientExitGrace.TotalSeconds:0} sn beklenecek.");
                await _processes.WaitForExitAsync(exe, _o.ClientExitGrace, ct);
            }
            if (_processes.IsRunning(exe))
            {
                // This deferral happens before staging, so nothing is written and no journal
                // exists for this attempt.
                return Result("deferred", "in_use", "Program açık; kapanınca ya da sonraki açılışta uygulanacak.");
            }

            StageFiles(manifest, packageFile, deltaBaseVersion, installed, current, staged);
            steps.Add(new ApplyStep("paket hazırlandı", Now));
            var journal = new ApplyJournal
            {
                Component = component, FromVersion = installed, ToVersion = to,
                Phase = ApplyPhase.Prepared, StartedAt = started, UpdatedAt = Now
            };
            SaveJournal(journal);

            // The program is checked once more after staging, because it may have started while
            // files were prepared; the staged copy is removed and the journal closed so recovery
            // ignores it.
            if (_processes.IsRunning(exe))
            {
                TryDelete(staged);
                SaveJournal(journal with { Phase = ApplyPhase.RolledBack, UpdatedAt = Now });
                return Result("deferred", "in_use", "Program açıldı; sonraki tetikte uygulanacak.");
            }

            // Journal order is Prepared before the swap and Committed right after; recovery uses
            // this to decide whether to restore the previous directory or to treat the update as
            // complete.
            _swap.SwapIn(current, staged, _paths.PreviousDirectory(component));
            SaveJournal(journal with { Phase = ApplyPhase.Committed, UpdatedAt = Now });
            RecordInstalled(component, manifest, installed);
            // The manifest copy is saved last and its failures are only logged, so a failed save
            // never turns a finished install into an error.
            SaveManifest(component, manifest);
            steps.Add(new ApplyStep("dosyalar değiştirildi", Now));
            _log.Info($"[{component}] {installed} → {to} kuruldu.");
            return Result("installed", null, "Kuruldu.");
        }
        catch (UpdateLockedException ex)
        {
            TryDelete(staged);
            return Result("deferred", "locked", ex.Message);
        }
        catch (Exception ex) when (ex is UpdateRejectedException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            TryDelete(staged);
            _log.Error("[" + component + "] güncelleme reddedildi", ex);
            // Rejections from verification keep their own code, while file-system and data errors
            // are reported as stage_failed; exceptions of other types are not caught here.
            return Result("rejected", (ex as UpdateRejectedException)?.Code ?? "stage_failed", ex.Message);
        }
    }

    // ---------------- açılış kurtarma ----------------

    public async Task<IReadOnlyList<ApplyResult>> RecoverAsync(CancellationToken ct = default)
    {
        // Only server rollbacks add entries, so the list is empty when no server journal needed
        // work.
        var results = new List<ApplyResult>();
        foreach (string component in UpdateFormat.Components)
        {
            ApplyJournal? journal = JsonFile.Read<ApplyJournal>(_paths.JournalFile(component));
            // Missing journals and journals already in a terminal phase are skipped, so a finished
            // update is never redone.
            if (journal is null || journal.IsTerminal) continue;

            _log.Warn($"[{component}] yarım güncelleme bulundu (aşama {journal.Phase}); geri alınıyor.");
            // A staged but unswapped directory is always discarded during recovery, for server and
            // client alike.
            TryDelete(_paths.NewDirectory(component));

            if (component == "server")
            {
                // A server journal still at Prepared never reached a file or database change, so
                // it is closed as RolledBack and only a service start is attempted, with no result
                // entry.
                if (journal.Phase == ApplyPhase.Prepared)
                {
                    SaveJournal(journal with { Phase = ApplyPhase.RolledBack, UpdatedAt = Now });
                    await TryStartAsync(ct);
                }
                else
                {
                    RollbackOutcome rb = await RollbackServerAsync(journal, ct);
                    results.Add(new ApplyResult
                    {
                        Component = component, FromVersion = journal.FromVersion, ToVersion = journal.ToVersion,
                        Outcome = rb.Ok ? "rolled_back" : "failed",
                        Code = rb.Ok ? "recovered" : rb.Halted ? RollbackHaltedCode : "rollback_failed",
                        Detail = (rb.Halted ? "Yarım kalan güncelleme açılışta: " : "Yarım kalan güncelleme açılışta geri alındı: ") + rb.Detail,
                        BackupFile = journal.BackupFile, DatabaseRestored = rb.DbRestored,
                        StartedAt = journal.StartedAt, FinishedAt = Now, Steps = rb.Steps
                    });
                }
            }
            else
            {
                string currentDir = _paths.ComponentDirectory(component);
                string previousDir = _paths.PreviousDirectory(component);
                // This case is an interrupted swap in which the current directory was already
                // moved away but the staged one was not moved in, so the previous directory is
                // moved back.
                if (journal.Phase < ApplyPhase.Committed && !Directory.Exists(currentDir) && Directory.Exists(previousDir))
                {
                    try
                    {
                        _swap.MoveWithRetry(previousDir, currentDir);
                        _log.Warn("[" + component + "] yarım değişim: önceki sürüm geri konuldu.");
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UpdateLockedException)
                    {
                        _log.Error("[" + component + "] önceki sürüm geri konamadı", ex);
                    }
                }
                // Journals at Committed or later stay Committed, and every earlier phase becomes
                // RolledBack, whether or not a directory was moved.
                SaveJournal(journal with
                {
                    Phase = journal.Phase >= ApplyPhase.Committed ? ApplyPhase.Committed : ApplyPhase.RolledBack,
                    UpdatedAt = Now
                });
            }
        }
        return results;
    }

    // ---------------- yardımcılar ----------------

    private VerifiedManifest VerifyFor(string component, string manifestJson, string? installed)
    {
        InstalledState? state = JsonFile.Read<InstalledState>(_paths.InstalledFile);
        // An empty HighestSeen is treated the same as none.
        string? highest = state?.Components.GetValueOrDefault(component)?.HighestSeen;
        string? lastSeen = highest is { Length: > 0 } ? highest : null;
        VerifiedManifest manifest = ManifestVerifier.Verify(manifestJson, _ring, new ManifestVerifyOptions
        {
            Component = component,
            Now = Now,
            CheckExpiry = true,
            CurrentVersion = installed,
            RequireNewer = installed != null,
            LastSeenVersion = lastSeen != null && (installed == null || UpdateVersion.Compare(lastSeen, installed) > 0) ? lastSeen : null
        });
        string? minimum = manifest.Payload.MinimumVersion;
        // Example: installed 1.2.0 with MinimumVersion 1.5.0 is rejected as full_install_required;
        // with no installed version this check is skipped.
        if (minimum != null && installed != null && UpdateVersion.Compare(installed, minimum) < 0)
        {
            throw new UpdateRejectedException("full_install_required",
                $"Kurulu sürüm ({installed}) yerinde güncelleme için çok eski (en az {minimum}); tam kurulum gerekir.");
        }
        return manifest;
    }

    private void StageFiles(VerifiedManifest manifest, string packageFile, string? deltaBase, string? installed, string current, string staged)
    {
        // Only file-based manifests are staged here; a bundle manifest is rejected before the
        // package is opened.
        if (!manifest.IsFiles)
        {
            throw new UpdateRejectedException("bad_package", "Bundle paketi uygulayıcı 'bundle' komutuyla kurulur.");
        }

        if (deltaBase != null)
        {
            // The delta entry is matched by comparing versions, so its base must equal the
            // requested base version, and a missing entry is rejected.
            UpdateDeltaInfo delta = manifest.Payload.Deltas?.FirstOrDefault(d => UpdateVersion.Compare(d.BaseVersion, deltaBase) == 0)
                ?? throw new UpdateRejectedException("bad_package", "Manifestte " + deltaBase + " tabanlı fark paketi yok.");
            // A delta is applied only on top of the exact version it was built from; a missing
            // installed version is rejected as well.
            if (installed == null || UpdateVersion.Compare(installed, deltaBase) != 0)
            {
                throw new UpdateRejectedException("bad_package", $"Fark paketi tabanı ({deltaBase}) kurulu sürümle ({installed}) aynı değil.");
            }
            // The package file is checked against the size and SHA-256 of whichever manifest
            // entry, delta or full, describes it.
            PackageStager.VerifyPackageFile(packageFile, delta.Size, delta.Sha256);
        }
        else
        {
            PackageStager.VerifyPackageFile(packageFile, manifest.Payload.Package.Size, manifest.Payload.Package.Sha256);
        }

        // The current directory is passed as a base only when it exists, which is where a delta
        // package can take its unchanged files from.
        PackageStager.Stage(manifest, packageFile, staged, Directory.Exists(current) ? current : null);

        if (_o.RequireAuthenticode)
        {
            // Only files named Galvotec.* with an .exe or .dll extension are checked for a
            // signature, and they are checked in the staged tree before the swap.
            foreach (UpdateFileEntry file in manifest.Payload.Files.Where(f =>
                Path.GetFileName(f.Path).StartsWith("Galvotec.", StringComparison.OrdinalIgnoreCase)
                && (f.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || f.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))))
            {
                string path = SafePath.Combine(staged, file.Path);
                // The first file that fails the check stops staging with the verifier's reason,
                // and the caller then deletes the staged directory.
                if (!_authenticode.Verify(path, out var reason))
                {
                    throw new UpdateRejectedException("authenticode",
                        $"Authenticode doğrulanamadı ya da yayıncı GALVOTEC değil: {file.Path} ({reason}) — tehdit E1/E2.");
                }
            }
        }
    }

    private void RecordInstalled(string component, VerifiedManifest manifest, string? fromVersion)
    {
        InstalledState state = JsonFile.Read<InstalledState>(_paths.InstalledFile) ?? new InstalledState();
        InstalledComponent? existing = state.Components.GetValueOrDefault(component);
        string? seen = existing?.HighestSeen;
        // HighestSeen never goes down; example: seen 3.0.0 while installing 2.5.0 keeps 3.0.0, and
        // installing 3.1.0 raises it to 3.1.0.
        string highest = seen is { Length: > 0 } && UpdateVersion.Compare(seen, manifest.Payload.Version) > 0
            ? seen
            : manifest.Payload.Version;
        state.Components[component] = new InstalledComponent
        {
            Version = manifest.Payload.Version,
            Label = manifest.Payload.Label,
            PreviousVersion = fromVersion ?? existing?.Version,
            RollbackSafe = manifest.Payload.RollbackSafe,
            HighestSeen = highest,
            At = Now
        };
        JsonFile.Write(_paths.InstalledFile, state);
    }

    private void SaveManifest(string component, VerifiedManifest manifest)
    {
        try
        {
            string path = _paths.SavedManifestFile(component);
            // Writing to a temporary file named by process id and then moving it over the target
            // keeps a half-written manifest from replacing the saved one.
            string tmp = path + ".tmp-" + Environment.ProcessId;
            File.WriteAllText(tmp, manifest.RawJson);
            File.Move(tmp, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn("[" + component + "] manifest saklanamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// The journal record is copied with the new phase and saved at once; callers must continue
    /// with the returned copy, as RollbackServerAsync does.
    /// </summary>
    private ApplyJournal Advance(ApplyJournal j, ApplyPhase phase)
    {
        ApplyJournal next = j with { Phase = phase, UpdatedAt = Now };
        SaveJournal(next);
        return next;
    }

    /// <summary>
    /// Each component has its own journal file, and every save replaces the whole record.
    /// </summary>
    private void SaveJournal(ApplyJournal j) => JsonFile.Write(_paths.JournalFile(j.Component), j);

    /// <summary>
    /// Start failures are only logged, so callers in rollback paths can always call this;
    /// cancellation still propagates, and a missing service is skipped.
    /// </summary>
    private async Task TryStartAsync(CancellationToken ct)
    {
        try
        {
            if (_services.Exists(_o.ServiceName)) await _services.StartAsync(_o.ServiceName, _o.StartTimeout, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Error("Servis başlatılamadı", ex);
        }
    }

    private void TryDelete(string dir)
    {
        try
        {
            // A missing directory is a no-op, and a delete that fails is logged as a warning
            // instead of raised.
            if (Directory.Exists(dir)) _swap.DeleteWithRetry(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UpdateLockedException)
        {
            _log.Warn($"Silinemedi: {dir} ({ex.Message})");
        }
    }

    public static void WriteResult(UpdatePaths paths, ApplyResult result)
    {
        // The file name joins the finish time to the second, the component and six hex digits of a
        // new GUID, so two results finished in the same second still get different names.
        string name = $"{result.FinishedAt:yyyyMMdd-HHmmss}-{result.Component}-{Guid.NewGuid().ToString("N").Substring(0, 6)}.json";
        JsonFile.Write(Path.Combine(paths.ResultsDirectory, name), result);
    }

    /// <summary>
    /// A missing FromVersion prints as "-", and the code appears in parentheses only when one is
    /// set.
    /// </summary>
    public static string Describe(ApplyResult r)
        => $"{r.Component} {r.FromVersion ?? "-"} → {r.ToVersion}: {r.Outcome}{(r.Code == null ? "" : " (" + r.Code + ")")} — {r.Detail}";

    /// <summary>
    /// Uses the shared indented JSON options, so this output is formatted the same way as other
    /// serialized update data.
    /// </summary>
    internal static string Serialize(ApplyResult r)
        => System.Text.Json.JsonSerializer.Serialize(r, UpdateFormat.JsonIndented);
}
