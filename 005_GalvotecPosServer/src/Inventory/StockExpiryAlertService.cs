using System.Text.Json;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using LS = Galvotec.Pos.Core.Common.DomainMessages;

namespace Galvotec.Pos.Server.Inventory;

/// <summary>Envanter ayarları (appsettings <c>Inventory</c> bölümü).</summary>
public sealed class StockExpiryAlertOptions
{
    public const string Section = "Inventory";

    /// <summary>Bugünden kaç gün sonrasına kadar SKT yaklaşan say (varsayılan 7).</summary>
    public int ExpiryAlertDays { get; set; } = 7;

    /// <summary>Arka plan kontrol aralığı dakika cinsinden (varsayılan 15).</summary>
    public int ExpiryCheckMinutes { get; set; } = 15;

    /// <summary>Ayağa kalkınca ilk kontrole kadar bekleme saniye (varsayılan 20).</summary>
    public int ExpiryInitialDelaySeconds { get; set; } = 20;
}

/// <summary>
/// Stok partilerinin son kullanma tarihini iş günü başına BİR kez denetleyen arka plan servisi.
/// Bulgular: SKT uyarı kartı önbelleği yenilenir + <c>stock.expiry</c> SignalR olayı yayımlanır.
/// Dedup: <c>IntegrationSettings[stock.expiry-alert-date]</c> = JSON iş günü tarihi — aynı
/// iş günü tekrar koşmaz. Lisans kapalıysa no-op.
/// </summary>
public sealed class StockExpiryAlertService : BackgroundService
{
    public const string SentKey = "stock.expiry-alert-date";
    /// <summary>Olayda gönderilen öğe üst sınırı.</summary>
    public const int MaxLots = 50;

    private readonly IServiceScopeFactory _scopes;
    private readonly PosEventPublisher _events;
    private readonly ServerLicense _license;
    private readonly IOptionsMonitor<StockExpiryAlertOptions> _options;
    private readonly TimeProvider _time;
    private readonly ILogger<StockExpiryAlertService> _logger;

    public StockExpiryAlertService(
        IServiceScopeFactory scopes, PosEventPublisher events, ServerLicense license,
        IOptionsMonitor<StockExpiryAlertOptions> options, TimeProvider time,
        ILogger<StockExpiryAlertService> logger)
    {
        _scopes = scopes; _events = events; _license = license;
        _options = options; _time = time; _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Clamped to 0..3600 seconds; a shutdown during this wait returns before any check
            // runs.
            await Task.Delay(
                TimeSpan.FromSeconds(Math.Clamp(_options.CurrentValue.ExpiryInitialDelaySeconds, 0, 3600)),
                _time, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, LS.Get("stockexpiry.tick_error_log"));
            }

            try
            {
                // Options are read each pass so edits apply without a restart; the clamp to 1..720
                // minutes keeps a zero or negative setting from causing a busy loop.
                await Task.Delay(
                    TimeSpan.FromMinutes(Math.Clamp(_options.CurrentValue.ExpiryCheckMinutes, 1, 720)),
                    _time, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Bir denetim turu. İş günü için yapılmışsa (force değilse) null döner. Yeni bulgu yoksa da null.
    /// Diğer değer: yayımlanan olay.
    /// </summary>
    public async Task<StockExpiryAlertEvent?> CheckAsync(CancellationToken ct, bool force = false)
    {
        // Without the Inventory module the service leaves no date marker, so a licence added later
        // is checked the same day.
        if (!_license.Has(LicenseModule.Inventory))
            return null;

        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        // An empty Settings table means setup is not finished, so nothing is stored or published.
        if (!await db.Settings.AnyAsync(ct))
            return null; // kurulmamış kurulum

        var today = await scope.ServiceProvider
            .GetRequiredService<BusinessClock>().GetBusinessDateAsync(db, ct);

        var setting = await db.IntegrationSettings.FirstOrDefaultAsync(s => s.Key == SentKey, ct);
        if (!force && setting is not null)
        {
            // A stored value that parses to null, or to an earlier day, lets the check run again;
            // only an exact match with today's business date skips it.
            var last = JsonSerializer.Deserialize<DateOnly?>(setting.ValueJson);
            if (last == today)
                return null; // bugün zaten denetlendi
        }

        // Clamped to 0..90 days; a value of 0 still reports lots that expire today, since lots
        // with DaysLeft >= 0 count as expiring.
        var threshold = Math.Clamp(_options.CurrentValue.ExpiryAlertDays, 0, 90);
        var alerts = await scope.ServiceProvider
            .GetRequiredService<InventoryQueries>().AlertsAsync(threshold, ct);

        var json = JsonSerializer.Serialize<DateOnly?>(today);
        if (setting is null)
            db.IntegrationSettings.Add(new IntegrationSetting(SentKey, json, _time.GetUtcNow(), LS.Get("actor.system")));
        else
            setting.Set(json, _time.GetUtcNow(), LS.Get("actor.system"));
        // The run date is saved before the empty check and before the event is sent, so a day with
        // no findings is not re-queried every interval, and a failure in the cache refresh or the
        // push is not retried that business day unless forced.
        await db.SaveChangesAsync(ct);

        if (alerts.Expiring.Count == 0)
            return null; // partisi biten/yaklaşan yok — tarihi kaydet, ses verme

        var evt = new StockExpiryAlertEvent(
            today,
            Days: threshold,
            ExpiringCount: alerts.Expiring.Count(l => l.DaysLeft >= 0),
            ExpiredCount: alerts.Expiring.Count(l => l.DaysLeft < 0),
            Lots: alerts.Expiring.Take(MaxLots).ToList(),
            At: _time.GetLocalNow());

        // Kart önbelleği planlı kontrolle birlikte güncellensin (biten SKT'ler aşağı insin).
        await scope.ServiceProvider.GetRequiredService<StockAlertsCache>().RefreshNowAsync(ct);

        await _events.StockExpiryAlert(evt);
        _logger.LogInformation(LS.Get("stockexpiry.log.alert"),
            evt.ExpiringCount, evt.ExpiredCount, today);
        return evt;
    }
}
