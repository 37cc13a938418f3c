using System.Text.Json;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Integration.Connections;

/// <summary>
/// Paket teslimatı — sistem-geneli bağlantı. Değer `IntegrationSetting`
/// tablosunda <see cref="SettingKey"/> anahtarıyla JSON olarak tutulur.
/// </summary>
public sealed class DeliveryConnectionStore
{
    public const string SettingKey = "delivery.connection";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Sistem-geneli bağlantı alanları.
    /// </summary>
    public sealed record Record(bool Enabled, string DeviceId);

    public Record? Current => _current;
    /// <summary>
    /// Volatile so a record set by Save, Load or Reset is seen by readers on other threads; the
    /// record is replaced whole, never changed in place.
    /// </summary>
    private volatile Record? _current;

    /// <summary>
    /// Kayıtlı değeri DB'den okur; kayıt yoksa <see cref="Current"/> boş kalır.
    /// </summary>
    public async Task LoadAsync(PosDbContext db, CancellationToken ct)
    {
        var row = await db.IntegrationSettings.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Key == SettingKey, ct);
        // Web defaults give camelCase names matched case-insensitively, so the stored JSON must
        // use those names; a "null" value leaves Current null.
        _current = row is null ? null : JsonSerializer.Deserialize<Record>(row.ValueJson, Json);
    }

    /// <summary>
    /// Kaydı siler; `DeliveryOptions` varsayılanına (hiç kayıt yok) dönülür.
    /// </summary>
    public async Task ResetAsync(PosDbContext db, CancellationToken ct)
    {
        var row = await db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == SettingKey, ct);
        if (row is not null)
        {
            db.IntegrationSettings.Remove(row);
            await db.SaveChangesAsync(ct);
        }
        // Cleared even when there is no row, so a stale Current cannot outlive the deleted
        // setting.
        _current = null;
    }

    /// <summary>
    /// DB'ye yazar — `IntegrationSetting` tablosu; kayıt yoksa eklenir, varsa
    /// güncellenir.
    /// </summary>
    public async Task SaveAsync(PosDbContext db, Record record, string by, DateTimeOffset now, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(record, Json);
        var row = await db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == SettingKey, ct);
        if (row is null)
            db.IntegrationSettings.Add(new IntegrationSetting(SettingKey, json, now, by));
        else
            row.Set(json, now, by);
        await db.SaveChangesAsync(ct);
        // Current changes only after the write succeeds, so a failed save leaves the earlier value
        // in place.
        _current = record;
    }
}

/// <summary>
/// Kayıtlı değer yapılandırmadan gelen <c>DeliveryOptions</c> değerlerine
/// baskın gelsin diye POST-configure kancası.
/// </summary>
public sealed class DeliveryConnectionPostConfigure : IPostConfigureOptions<DeliveryOptions>
{
    private readonly DeliveryConnectionStore _store;

    public DeliveryConnectionPostConfigure(DeliveryConnectionStore store) => _store = store;

    public void PostConfigure(string? name, DeliveryOptions options)
    {
        var rec = _store.Current;
        // Options are cached once built, so a later SaveAsync or ResetAsync only reaches
        // DeliveryOptions when they are built again; until then the configured values stay.
        if (rec is null) return;  // hiç kayıt yok → `Bind`'tan gelen değerler
        options.Enabled = rec.Enabled;
        // A blank or whitespace DeviceId keeps the configured device ID, while Enabled is always
        // taken from the record.
        if (!string.IsNullOrWhiteSpace(rec.DeviceId)) options.DeviceId = rec.DeviceId.Trim();
    }
}
