/*
 * Runs one update pass for the installed client components: it first recovers half-applied
 * updates, then checks the install folder through an optional guard and stops the rest of the pass
 * if a security hold results. Without a hold it handles database requests, and for each installed
 * non-server component it asks the local server to stage an offer, then picks the best verified
 * staged package and applies it. Staged folders are the hand-off between fetching and applying, so
 * packages staged earlier are still applied when the server cannot be reached. Every result,
 * recovered ones included, is logged, written locally and reported to the server at the end.
 */
using System.Text.Json;

namespace Galvotec.Update;

public sealed class UpdateRunner
{
    private readonly UpdatePaths _paths;
    private readonly UpdateApplier _applier;
    private readonly UpdateKeyRing _ring;
    private readonly IUpdateLog _log;
    private readonly IClientUpdateSource _lanSource;
    private readonly Func<DateTimeOffset> _clock;
    private readonly IInstallFolderGuard _guard;
    private readonly DatabaseRequestHandler _databaseRequests;

    public UpdateRunner(
        UpdatePaths paths,
        UpdateApplier applier,
        UpdateKeyRing ring,
        IUpdateLog log,
        IClientUpdateSource lanSource,
        Func<DateTimeOffset>? clock = null,
        IInstallFolderGuard? guard = null,
        DatabaseRequestHandler? databaseRequests = null)
    {
        _paths = paths;
        _applier = applier;
        _ring = ring;
        _log = log;
        _lanSource = lanSource;
        // With no clock given, UTC now is used; the clock feeds manifest verification and the
        // install-folder hold checks.
        _clock = clock ?? (static () => DateTimeOffset.UtcNow);
        // Guard, database handler and LAN source are each null-checked before use, so any of them
        // can be left out.
        _guard = guard;
        _databaseRequests = databaseRequests;
    }

    private DateTimeOffset Now => _clock();

    /// <summary>
    /// Without a guard this stays false, because it is only assigned inside the guard branch.
    /// </summary>
    public bool SecurityHold { get; private set; }

    /// <summary>
    /// One trigger: half-done updates are recovered first; then the install folder policy runs, and a
    /// hold left by the previous run or found now stops everything else. Otherwise the authorised
    /// database request is handled and every installed client component gets the newest staged
    /// package, after asking the local server for its offer. All results are reported.
    /// </summary>
    public async Task<IReadOnlyList<ApplyResult>> RunAsync(CancellationToken ct = default)
    {
        // Recovery runs before anything else so its results are reported even when a security hold
        // stops the rest.
        var results = new List<ApplyResult>(await _applier.RecoverAsync(ct));
        if (_guard is not null)
        {
            // A hold stored by an earlier run is read first; the check below can only add to it,
            // never clear it.
            SecurityHold = InstallFolderSecurity.ConsumeHold(_paths, Now);
            var (report, note) = InstallFolderSecurity.Enforce(_paths, _guard, _log.Warn, Now);
            if (note is not null) results.Add(note);
            // A hold is raised when the report does not hold, except for the NoPermissions state,
            // which is only noted.
            SecurityHold |= !report.Holds && report.State != InstallFolderState.NoPermissions;
        }
        if (!SecurityHold)
        {
            if (_databaseRequests is not null) await _databaseRequests.HandleAsync(ct);
            // The server is updated by its own pipeline; the runner applies the client components.
            foreach (var component in UpdateFormat.Components.Where(c => c != UpdateFormat.ComponentServer))
            {
                var installed = _paths.InstalledVersion(component);
                // Components with no installed version are never installed by this loop.
                if (installed is null) continue;
                if (_lanSource is not null)
                {
                    try
                    {
                        // The returned candidate is ignored; FindStaged below rescans the folders
                        // so fresh and older staged files are handled the same way.
                        await _lanSource.FetchAsync(component, installed, ct);
                    }
                    catch (Exception ex) when (ex is HttpRequestException or IOException or UpdateRejectedException
                                                   or JsonException || ex is TaskCanceledException && !ct.IsCancellationRequested)
                    {
                        _log.Warn($"[{component}] yerel sunucudan güncelleme alınamadı: {ex.Message}");
                    }
                }
                // Fetched files are staged unverified; FindStaged checks their signature.
                var candidate = FindStaged(component, installed);
                if (candidate is null) continue;
                var result = await _applier.ApplyClientAsync(component, candidate.ManifestFile, candidate.PackageFile,
                    candidate.DeltaBaseVersion, ct);
                results.Add(result);
                // Staged folders are removed only after a successful install; a failed apply
                // leaves them for the next run.
                if (result.Outcome == UpdateOutcome.Installed) CleanupStaged(component, result.ToVersion);
            }
        }
        return await ReportAsync(results, ct);
    }

    private async Task<IReadOnlyList<ApplyResult>> ReportAsync(List<ApplyResult> results, CancellationToken ct)
    {
        foreach (var result in results)
        {
            _log.Info(UpdateApplier.Describe(result));
            // The result is stored locally before the network report, so a failed report does not
            // lose it.
            UpdateApplier.WriteResult(_paths, result);
            if (_lanSource is not null)
            {
                try
                {
                    await _lanSource.ReportAsync(result, ct);
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException
                                               || ex is TaskCanceledException && !ct.IsCancellationRequested)
                {
                    _log.Warn("Sonuç yerel sunucuya bildirilemedi: " + ex.Message);
                }
            }
        }
        return results;
    }

    /// <summary>
    /// Hazır paketler (`staged` altında paket+manifest); en son sürüm; manifest imzasını
    /// doğrular.
    /// </summary>
    public StagedCandidate? FindStaged(string component, string? installed)
    {
        var container = Path.Combine(_paths.StagedRoot, component);
        if (!Directory.Exists(container)) return null;
        // Masaüstü paketi, manifestteki asgari sunucu sürümü kurulu sunucudan
        // yüksekse bekletilir.
        var serverVersion = component == "desktop"
            ? _paths.InstalledVersion("server")
            : null;
        StagedCandidate? best = null;
        foreach (var dir in Directory.EnumerateDirectories(container))
        {
            var manifestFile = Path.Combine(dir, "manifest.json");
            if (!File.Exists(manifestFile)) continue;
            VerifiedManifest verified;
            try
            {
                verified = ManifestVerifier.Verify(File.ReadAllText(manifestFile), _ring,
                    new ManifestVerifyOptions
                    {
                        Component = component, Now = Now, CurrentVersion = installed, RequireNewer = installed is not null,
                    });
            }
            catch (UpdateRejectedException ex)
            {
                // "not_newer" is the usual state for versions already installed, so only other
                // rejections are logged.
                if (ex.Code != "not_newer")
                    _log.Warn($"[{component}] hazır paket reddedildi ({Path.GetFileName(dir)}): {ex.Message}");
                continue;
            }
            // Folder enumeration order is not relied on; a folder replaces the current best only
            // when its version is strictly higher.
            if (best is not null && UpdateVersion.Compare(verified.Payload.Version, best.Version) <= 0) continue;
            // A desktop package is held when the installed server is older than the manifest's
            // minimum; for example, server 2.0 with minimum 2.1 skips it. With no server
            // installed, or no minimum, there is no hold.
            if (serverVersion is not null && verified.Payload.MinServerVersion is { } need
                && UpdateVersion.Compare(serverVersion, need) < 0)
            {
                _log.Info($"[{component}] {verified.Payload.Version} bekletildi: önce sunucu {need} sürümüne " +
                    $"güncellenecek (kurulu {serverVersion}).");
                continue;
            }
            // A delta is used only when its base equals the installed version and its file is
            // present; otherwise the full package is used, and a folder with neither file is
            // skipped.
            var exact = installed is not null
                ? verified.Payload.Deltas?.FirstOrDefault(d =>
                    UpdateVersion.Compare(d.BaseVersion, installed) == 0)
                : null;
            if (exact is not null && File.Exists(Path.Combine(dir, exact.FileName)))
            {
                best = new StagedCandidate(component, verified.Payload.Version, manifestFile,
                    Path.Combine(dir, exact.FileName), exact.BaseVersion);
                continue;
            }
            if (!File.Exists(Path.Combine(dir, verified.Payload.Package.FileName))) continue;
            best = new StagedCandidate(component, verified.Payload.Version, manifestFile,
                Path.Combine(dir, verified.Payload.Package.FileName));
        }
        return best;
    }

    private void CleanupStaged(string component, string installedVersion)
    {
        var container = Path.Combine(_paths.StagedRoot, component);
        if (!Directory.Exists(container)) return;
        foreach (var dir in Directory.EnumerateDirectories(container))
        {
            // Folders named at or below the installed version are deleted, so with 1.3 installed,
            // "1.2" and "1.3" go while "1.4" stays. Deletion errors are ignored, leaving a locked
            // folder for a later run.
            if (UpdateVersion.Compare(Path.GetFileName(dir), installedVersion) <= 0)
                try { Directory.Delete(dir, true); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
