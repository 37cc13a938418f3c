using Galvotec.Pos.Contracts.Update;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Services;
using Galvotec.Update;

namespace Galvotec.Pos.Server.Update;

/// <summary>
/// Sunucunun güncelleme döngüsü: buluttan teklifleri alır, sunucu ve masaüstü paketlerini imzası
/// doğrulanmış manifestleriyle <c>staged</c> altına indirir, terminallere yerel teklif ve paket
/// verir, sonuçları buluta bildirir; sunucu paketi bakım penceresi ve güvenlik engelleri izin
/// verince yedek alıp updater'ı başlatır. Tüm durum <see cref="UpdateStateStore"/>'dadır.
/// </summary>
public sealed class UpdateCoordinator(
    IOptions<UpdateOptions> options,
    UpdatePaths paths,
    UpdateStateStore store,
    Func<IUpdateCloudClient> cloud,
    UpdateKeyRing keys,
    IUpdateSafetyProbe safety,
    IPreUpdateBackup backup,
    IUpdaterLauncher launcher,
    MaintenanceMode maintenance,
    TimeProvider time,
    ILogger<UpdateCoordinator> logger,
    IClientProgramProbe? clientProgram = null) : BackgroundService
{
    public enum StartupInstallOutcome { Started, NoPending, Blocked }

    public sealed record StartupInstallResult(StartupInstallOutcome Outcome, UpdateStatusDto? Status, IReadOnlyList<string> Blockers);

    private const string ManifestFileName = "manifest.json";
    private static readonly string[] StagedComponents = [UpdateFormat.ComponentServer, UpdateFormat.ComponentDesktop];
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly SemaphoreSlim _apply = new(1, 1);

    private UpdateOptions O => options.Value;
    private DateTimeOffset Now => time.GetUtcNow();

    private static string Key(string component, string version) => component + "/" + UpdateVersion.Normalize(version);

    // ---- status and operator actions ----

    public Task<UpdateStatusDto> GetStatusAsync(CancellationToken ct)
    {
        var s = store.Get();
        var offer = PendingServerOffer(s);
        var pick = offer is null ? null : s.Downloaded.GetValueOrDefault(Key(offer.Component, offer.Version));
        var pending = offer is null ? null : new UpdatePendingDto(offer.Component, offer.Version, offer.Label,
            offer.Mandatory, pick?.Notes ?? string.Empty, pick is not null, !string.IsNullOrEmpty(pick?.DeltaBase));
        return Task.FromResult(new UpdateStatusDto(s.State, ServerVersion.Product,
            paths.InstalledVersion(UpdateFormat.ComponentDesktop) ?? string.Empty, O.Channel, pending, s.Blockers,
            s.DeferredUntil, s.LastCheckAt, s.LastError, s.LastResult, MaintenanceWindowPolicy.Describe(O),
            s.InstallNow, s.WorkBlockers, s.ApplyLaunchedAt is null ? null : UpdateApplyPhases.Installing, s.ApplyVersion));
    }

    /// <summary>Defers within the allowed limit (shorter for a mandatory release).</summary>
    public void Defer(int hours, string user)
    {
        var mandatory = PendingServerOffer(store.Get())?.Mandatory == true;
        var limit = Math.Max(1, mandatory ? O.MandatoryMaxDeferHours : O.MaxDeferHours);
        store.Update(s => s with
        {
            DeferredUntil = Now.AddHours(Math.Clamp(hours, 1, limit)), DeferredBy = user,
            InstallNow = false, InstallNowBy = null, State = UpdateState.Deferred,
        });
        logger.LogInformation("Update deferred by {User} for {Hours} h.", user, hours);
    }

    public void RequestInstallNow(string user)
    {
        store.Update(s => s with { InstallNow = true, InstallNowBy = user, DeferredUntil = null, DeferredBy = null });
        Wake();
    }

    /// <summary>Drops a deferral so the pending release goes in the next maintenance window.</summary>
    public void ScheduleTonight(string user)
    {
        store.Update(s => s with { DeferredUntil = null, DeferredBy = null, InstallNow = false, InstallNowBy = null });
        logger.LogInformation("Update scheduled for the maintenance window by {User}.", user);
        Wake();
    }

    public async Task CheckNowAsync(string user, CancellationToken ct)
    {
        logger.LogInformation("Update check requested by {User}.", user);
        await CheckCloudAsync(ct);
        await DownloadAsync(ct);
    }

    /// <summary>Called by the local desktop at start: applies a downloaded server release when only the startup blockers allow.</summary>
    public async Task<StartupInstallResult> RequestStartupInstallAsync(CancellationToken ct)
    {
        var s = store.Get();
        if (PendingServerOffer(s) is not { } offer || !s.Downloaded.ContainsKey(Key(offer.Component, offer.Version)))
            return new(StartupInstallOutcome.NoPending, null, []);
        var decision = MaintenanceWindowPolicy.Evaluate(time.GetLocalNow(), await safety.SnapshotAsync(ct), O,
            s.DeferredUntil, s.InstallNow, startupInstall: true);
        store.Update(x => x with { StartupInstallAt = Now, State = decision.State, Blockers = decision.Blockers.ToList() });
        if (!decision.CanApply || !await ApplyAsync(offer, ct))
            return new(StartupInstallOutcome.Blocked, null, store.Get().Blockers);
        return new(StartupInstallOutcome.Started, await GetStatusAsync(ct), []);
    }

    // ---- terminals (LAN source) ----

    /// <summary>The newest staged release of the component above the terminal's version, served from this server.</summary>
    public UpdateOfferDto GetTerminalOffer(string component, string current)
    {
        var s = store.Get();
        var offer = s.Offers
            .Where(o => o.Component == component && s.Downloaded.ContainsKey(Key(o.Component, o.Version))
                        && UpdateVersion.Compare(o.Version, current) > 0)
            .OrderByDescending(o => o.Version, Comparer<string>.Create((a, b) => UpdateVersion.Compare(a, b)))
            .FirstOrDefault();
        if (offer is null)
            return new UpdateOfferDto(false, component, current, string.Empty, false, string.Empty, null, [], "Güncel.");
        var pick = s.Downloaded[Key(offer.Component, offer.Version)];
        var deltas = string.IsNullOrEmpty(pick.DeltaBase) ? [] : new[]
        {
            new UpdateDeltaRefDto(pick.DeltaBase, pick.FileName, pick.Size, pick.Sha256, PackageUrl(component, offer.Version, pick.FileName)),
        };
        var full = string.IsNullOrEmpty(pick.DeltaBase)
            ? new UpdatePackageRefDto(pick.FileName, pick.Size, pick.Sha256, PackageUrl(component, offer.Version, pick.FileName))
            : null;
        return new UpdateOfferDto(true, component, offer.Version, offer.Label, offer.Mandatory, offer.Manifest, full, deltas, string.Empty);
    }

    public MobileAppVersionDto? GetMobileApp(string app)
    {
        var s = store.Get();
        return s.MobileApps.FirstOrDefault(a => string.Equals(a.App, app, StringComparison.OrdinalIgnoreCase)) is { } m
            ? new MobileAppVersionDto(m.App, m.LatestVersion, m.VersionCode, m.MinVersion, m.ApkUrl, m.Sha256, m.Size, m.Notes, m.UpdatedAt, s.MobileAppsAt)
            : null;
    }

    /// <summary>The staged file a terminal asks for, or null; names are checked before they touch the disk.</summary>
    public string? ResolveTerminalPackage(string component, string version, string fileName)
    {
        if (!StagedComponents.Contains(component) || !UpdateVersion.IsValid(version) || !SafePath.IsSafeFileName(fileName))
            return null;
        var path = Path.Combine(paths.StagedDirectory(component, version), fileName);
        return File.Exists(path) ? path : null;
    }

    public void RecordTerminalReport(TerminalUpdateReportDto r) => store.Update(s => s with
    {
        PendingReports = [.. s.PendingReports, new CloudReportItem(r.Component, null, r.FromVersion ?? string.Empty,
            r.ToVersion, r.Outcome, r.Code ?? string.Empty, r.Detail ?? string.Empty, Now, r.MachineName)],
        Terminals = With(s.Terminals, r.MachineName, new TerminalSeen(r.Outcome == UpdateOutcome.Installed ? r.ToVersion : r.FromVersion, Now)),
    });

    public void RecordTerminalStatus(string machineName, string version)
        => store.Update(s => s with { Terminals = With(s.Terminals, machineName, new TerminalSeen(version, Now)) });

    // ---- background loop ----

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!O.Enabled) return;
        try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, O.FirstCheckDelaySeconds)), time, stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var s = store.Get();
                if (s.NextCheckAt is null || Now >= s.NextCheckAt) await CheckCloudAsync(stoppingToken);
                await DownloadAsync(stoppingToken);
                await SendReportsAsync(stoppingToken);
                await EvaluateAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning(ex, "Update loop pass failed.");
                store.Update(s => s with { LastError = ex.Message });
            }
            try { await _wake.WaitAsync(TimeSpan.FromSeconds(Math.Max(5, O.LoopSeconds)), stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void Wake()
    {
        if (_wake.CurrentCount == 0) _wake.Release();
    }

    private async Task CheckCloudAsync(CancellationToken ct)
    {
        var client = cloud();
        if (client is null)
        {
            store.Update(s => s with { LastCheckAt = Now, NextCheckAt = Now.AddMinutes(Math.Max(1, O.CheckIntervalMinutes)),
                LastError = "Güncelleme bulutu yapılandırılmamış ya da lisans imzası yok." });
            return;
        }
        try
        {
            var reply = await client.CheckAsync(new Dictionary<string, string>
            {
                ["channel"] = O.Channel,
                ["server"] = ServerVersion.Product,
                ["desktop"] = paths.InstalledVersion(UpdateFormat.ComponentDesktop) ?? string.Empty,
            }, ct);
            var next = TimeSpan.FromSeconds(Math.Max(O.CheckIntervalMinutes * 60, reply.CheckAfterSeconds));
            store.Update(s => s with
            {
                LastCheckAt = Now, NextCheckAt = Now + next, CheckedServerVersion = ServerVersion.Product, LastError = null,
                Offers = reply.Offers ?? [], Directives = reply.Directives ?? [],
                MobileApps = reply.MobileApps ?? s.MobileApps, MobileAppsAt = reply.MobileApps is null ? s.MobileAppsAt : Now,
            });
        }
        catch (Exception ex) when (ex is UpdateCloudException or HttpRequestException or System.Text.Json.JsonException
                                       || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            logger.LogInformation("Update check failed: {Error}", ex.Message);
            store.Update(s => s with { LastCheckAt = Now, NextCheckAt = Now.AddMinutes(Math.Max(1, O.CheckIntervalMinutes)), LastError = ex.Message });
        }
    }

    /// <summary>Stages each offered server or desktop release once: manifest verified first, then the delta (when it fits) or full package.</summary>
    private async Task DownloadAsync(CancellationToken ct)
    {
        var s = store.Get();
        foreach (var offer in s.Offers.Where(o => StagedComponents.Contains(o.Component)))
        {
            var key = Key(offer.Component, offer.Version);
            var installed = offer.Component == UpdateFormat.ComponentServer ? ServerVersion.Product : null;
            if (s.Downloaded.ContainsKey(key) || s.FailedVersions.Contains(key)
                || installed is not null && UpdateVersion.Compare(offer.Version, installed) <= 0)
                continue;
            if (cloud() is not { } client) return;
            try
            {
                ManifestVerifier.Verify(offer.Manifest, keys, new ManifestVerifyOptions { Component = offer.Component, DeviceChannel = O.Channel });
                var dir = paths.StagedDirectory(offer.Component, offer.Version);
                Directory.CreateDirectory(dir);
                await File.WriteAllTextAsync(Path.Combine(dir, ManifestFileName), offer.Manifest, ct);
                var delta = installed is null || s.NoDelta.Contains(key) ? null
                    : offer.Deltas?.FirstOrDefault(d => UpdateVersion.Compare(d.BaseVersion, installed) == 0);
                var (file, size, sha, path) = delta is not null
                    ? (delta.FileName, delta.Size, delta.Sha256, delta.DownloadPath)
                    : (offer.Package.FileName, offer.Package.Size, offer.Package.Sha256, offer.Package.DownloadPath);
                if (!SafePath.IsSafeFileName(file)) throw new UpdateRejectedException("bad_package", "Paket adı geçersiz.");
                await client.DownloadAsync(path, Path.Combine(dir, file), size, sha, ct);
                var pick = new StagedPick(offer.Version, offer.ReleaseId, file, size, sha, delta?.BaseVersion ?? string.Empty,
                    offer.Mandatory, offer.Label, null);
                store.Update(x => x with
                {
                    Downloaded = With(x.Downloaded, key, pick),
                    PendingReports = [.. x.PendingReports, Report(offer, installed, UpdateOutcome.Downloaded, string.Empty)],
                });
                logger.LogInformation("Update {Component} {Version} staged.", offer.Component, offer.Version);
            }
            catch (UpdateRejectedException ex)
            {
                logger.LogWarning("Update {Component} {Version} rejected: {Error}", offer.Component, offer.Version, ex.Message);
                store.Update(x => x with
                {
                    FailedVersions = [.. x.FailedVersions, key], LastError = ex.Message,
                    PendingReports = [.. x.PendingReports, Report(offer, installed, UpdateOutcome.Rejected, ex.Message)],
                });
            }
        }
    }

    private async Task SendReportsAsync(CancellationToken ct)
    {
        var reports = store.Get().PendingReports;
        if (reports.Count == 0 || cloud() is not { } client) return;
        try
        {
            await client.ReportAsync(reports, store.Get().State.ToString(), ct);
            store.Update(s => s with { PendingReports = s.PendingReports.Skip(reports.Count).ToList() });
        }
        catch (Exception ex) when (ex is UpdateCloudException or HttpRequestException
                                       || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            logger.LogInformation("Update reports not sent: {Error}", ex.Message);
        }
    }

    /// <summary>Decides on the downloaded server release with the window policy; applies it when allowed.</summary>
    private async Task EvaluateAsync(CancellationToken ct)
    {
        var s = store.Get();
        if (s.ApplyLaunchedAt is { } launched && Now - launched < TimeSpan.FromMinutes(Math.Max(1, O.ApplyWatchMinutes)))
            return;
        if (PendingServerOffer(s) is not { } offer || !s.Downloaded.ContainsKey(Key(offer.Component, offer.Version)))
        {
            store.Update(x => x with { State = x.Offers.Count > 0 && PendingServerOffer(x) is not null ? UpdateState.Downloading : UpdateState.Idle, Blockers = [] });
            return;
        }
        var snapshot = await safety.SnapshotAsync(ct);
        var decision = MaintenanceWindowPolicy.Evaluate(time.GetLocalNow(), snapshot, O, s.DeferredUntil, s.InstallNow);
        var work = clientProgram?.IsDesktopRunning() == true && decision.CanApply
            ? new List<string> { "Kasa programı açık" } : [];
        store.Update(x => x with { State = decision.State, Blockers = decision.Blockers.ToList(), WorkBlockers = work });
        if (decision.CanApply)
            await ApplyAsync(offer, ct);
    }

    /// <summary>Pre-update backup, apply request for the updater, then the launch; the server enters update maintenance meanwhile.</summary>
    private async Task<bool> ApplyAsync(CloudOffer offer, CancellationToken ct)
    {
        if (!await _apply.WaitAsync(0, ct)) return false;
        var entry = maintenance.TryEnterUpdate(offer.Version);
        try
        {
            var pick = store.Get().Downloaded[Key(offer.Component, offer.Version)];
            var dir = paths.StagedDirectory(offer.Component, offer.Version);
            var backupFile = await backup.CreateAsync(ct);
            JsonFile.Write(paths.RequestFile, new ApplyRequest
            {
                Component = offer.Component, Version = offer.Version,
                ManifestFile = Path.Combine(dir, ManifestFileName), PackageFile = Path.Combine(dir, pick.FileName),
                DeltaBaseVersion = string.IsNullOrEmpty(pick.DeltaBase) ? null : pick.DeltaBase,
                BackupFile = backupFile, RequestedAt = Now, Reason = store.Get().InstallNowBy ?? "window",
            });
            var launched = await launcher.LaunchAsync(ct);
            store.Update(s => launched
                ? s with { ApplyLaunchedAt = Now, ApplyVersion = offer.Version, InstallNow = false, State = UpdateState.Installing }
                : s with { LastError = "Güncelleyici başlatılamadı." });
            logger.LogWarning("Update {Version}: updater {Result}.", offer.Version, launched ? "launched" : "not launched");
            return launched;
        }
        finally
        {
            if (entry is not null) maintenance.Exit(entry);
            _apply.Release();
        }
    }

    private static CloudOffer? PendingServerOffer(ServerUpdateState s) => s.Offers
        .Where(o => o.Component == UpdateFormat.ComponentServer && UpdateVersion.Compare(o.Version, ServerVersion.Product) > 0)
        .OrderByDescending(o => o.Version, Comparer<string>.Create((a, b) => UpdateVersion.Compare(a, b)))
        .FirstOrDefault();

    private CloudReportItem Report(CloudOffer offer, string? from, string outcome, string detail)
        => new(offer.Component, offer.ReleaseId, from ?? string.Empty, offer.Version, outcome, outcome, detail, Now, Environment.MachineName);

    private static Dictionary<string, T> With<T>(Dictionary<string, T> source, string key, T value)
        => new(source, StringComparer.OrdinalIgnoreCase) { [key] = value };

    private static string PackageUrl(string component, string version, string fileName)
        => $"{aua.ezu.dV()}/{aua.ezu.EE()}?component={Uri.EscapeDataString(component)}&version={Uri.EscapeDataString(version)}&fileName={Uri.EscapeDataString(fileName)}";
}
