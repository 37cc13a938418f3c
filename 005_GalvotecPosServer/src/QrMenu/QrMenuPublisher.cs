using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Data;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.QrMenu;

/// <summary>
/// QR menüyü buluta yayınlar: bekleyen görselleri yükler, menü gövdesini kurar ve son yayından
/// farklıysa gönderir. <see cref="QrMenuSignal"/> ile uyanır, yoksa <c>PollSeconds</c> aralığıyla
/// kontrol eder; elle yayın (<see cref="RunOnceAsync"/>) aynı kilidi kullanır. Bulut yoksa ya da
/// ulaşılamazsa durum kaydına hata yazılır, menü yerelde çalışmaya devam eder.
/// </summary>
public sealed class QrMenuPublisher : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IQrMenuRepository _repo;
    private readonly IQrMenuSource _source;
    private readonly IQrMenuCampaignSource _campaigns;
    private readonly IQrTableKeyProvider _tableKey;
    private readonly IQrMenuCloudClient _cloud;
    private readonly QrMenuImageQueue _images;
    private readonly QrMenuSignal _signal;
    private readonly QrMenuLicense _license;
    private readonly IOptionsMonitor<QrMenuOptions> _options;
    private readonly TimeProvider _time;
    private readonly ILogger<QrMenuPublisher> _log;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public QrMenuPublisher(IServiceScopeFactory scopes, IQrMenuRepository repo, IQrMenuSource source,
        IQrMenuCampaignSource campaigns, IQrTableKeyProvider tableKey, IQrMenuCloudClient cloud,
        QrMenuImageQueue images, QrMenuSignal signal, QrMenuLicense license,
        IOptionsMonitor<QrMenuOptions> options, TimeProvider time, ILogger<QrMenuPublisher> log)
    {
        _scopes = scopes;
        _repo = repo;
        _source = source;
        _campaigns = campaigns;
        _tableKey = tableKey;
        _cloud = cloud;
        _images = images;
        _signal = signal;
        _license = license;
        _options = options;
        _time = time;
        _log = log;
    }

    /// <summary>
    /// Şu anki menüden yayın gövdesini kurar; hiçbir şey yazmaz. <paramref name="log"/> kurulan
    /// gövdenin özetini günlüğe yazar.
    /// </summary>
    public async Task<QrMenuSnapshot> BuildSnapshotAsync(QrMenuSettingsRecord settings, CancellationToken ct, bool log)
    {
        var menu = await _source.GetMenuAsync(ct)
            ?? throw new InvalidOperationException("Menü anlık görüntüsü alınamadı.");
        var metas = await _repo.GetProductsAsync(ct);
        Dictionary<Guid, QrCategoryMeta> categories;
        await using (var scope = _scopes.CreateAsyncScope())
            categories = await QrMenuMetaStore.GetCategoriesAsync(scope.ServiceProvider.GetRequiredService<PosDbContext>(), ct);
        var campaigns = await _campaigns.GetActivePricesAsync(_time.GetLocalNow(), ct);
        var tables = await _source.GetTablesAsync(ct);
        var requests = await _repo.GetRequestSettingsAsync(ct);
        var snapshot = QrMenuSnapshotBuilder.Build(settings, menu, metas, categories, campaigns, tables,
            _tableKey.GetKey(), requests);
        if (log)
            _log.LogInformation("QR menü gövdesi: {Products} ürün, {Tables} masa, sürüm {Version}",
                snapshot.Request.Products.Count, snapshot.Request.Tables.Count, snapshot.Version);
        return snapshot;
    }

    /// <summary>
    /// Bir yayın turu. <paramref name="force"/> son yayınla aynı gövdeyi de yeniden gönderir.
    /// Modül kapalıysa, menü kapalıysa, bulut hazır değilse ya da bağlantı adı geçersizse bir şey
    /// yapmaz.
    /// </summary>
    public async Task RunOnceAsync(bool force, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (!_license.Enabled || !_cloud.IsReady) return;
            var settings = await _repo.GetSettingsAsync(ct);
            if (!settings.Enabled || !QrMenuSlug.IsValid(settings.Slug)) return;

            var state = await _repo.GetStateAsync(ct);
            var now = _time.GetUtcNow();
            try
            {
                await _images.DeletePendingAsync(ct);
                await _images.UploadPendingAsync(ct);
                // Settings are read again: image uploads write their cloud ids into them.
                settings = await _repo.GetSettingsAsync(ct);
                var snapshot = await BuildSnapshotAsync(settings, ct, force);
                if (!force && state.PublishedVersion == snapshot.Version && state.PublishedSlug == settings.Slug
                    && state.LastError is null)
                    return;

                var result = await _cloud.PublishAsync(snapshot.Body, ct);
                state = state with
                {
                    PublishedVersion = snapshot.Version,
                    PublishedAt = result.PublishedAt,
                    ConfirmedAt = now,
                    PublishedSlug = result.Slug ?? settings.Slug,
                    MenuUrl = result.MenuUrl,
                    LastAttemptAt = now,
                    LastError = null,
                    LastErrorCode = null,
                    Offline = false
                };
                _log.LogInformation("QR menü yayınlandı: {Slug} sürüm {Version}", state.PublishedSlug, snapshot.Version);
            }
            catch (QrMenuCloudException ex)
            {
                state = state with
                {
                    LastAttemptAt = now,
                    LastError = ex.Message,
                    LastErrorCode = ex.Code,
                    Offline = ex.Transient
                };
                _log.LogWarning("QR menü yayınlanamadı ({Code}): {Message}", ex.Code, ex.Message);
            }
            await _repo.SaveStateAsync(state, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.CurrentValue.BackgroundEnabled) return;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var signalled = await _signal.WaitAsync(
                    TimeSpan.FromSeconds(Math.Max(5, _options.CurrentValue.PollSeconds)), stoppingToken);
                // A burst of changes (several images, a bulk edit) is published once.
                if (signalled) await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
                var state = await _repo.GetStateAsync(stoppingToken);
                // The heartbeat re-sends an unchanged menu so the cloud keeps the tenant alive.
                var heartbeat = state.PublishedAt is { } at
                    && _time.GetUtcNow() - at > TimeSpan.FromHours(Math.Max(1, _options.CurrentValue.HeartbeatHours));
                await RunOnceAsync(heartbeat, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "QR menü yayın turu başarısız");
            }
        }
    }
}
