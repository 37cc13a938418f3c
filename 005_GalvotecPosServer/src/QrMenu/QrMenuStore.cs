/*
 * Reads and writes QR menu settings, publish state, per-product metadata and the passive-table
 * list as JSON text in IntegrationSettings rows, each found by a string key. Readers query without
 * tracking and turn a missing row or unreadable JSON into null, then into a default object or an
 * empty collection. Writers serialize with the shared JsonOptions, compare the result with the
 * stored text, and call SaveChangesAsync only after adding or changing a row. The same options are
 * used in both directions, so anything written can be read back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.QrMenu;

/// <summary>
/// <c>qrmenu.*</c> ayar/durum/ürün-meta JSON'larının okunup yazılması — <b>tek</b> erişim paterni.
/// </summary>
public static class QrMenuStore
{
    public const string SettingsKey = "qrmenu.settings";
    public const string StateKey = "qrmenu.state";
    /// <summary>
    /// Product rows are keyed as this prefix plus the product Guid; GetProductsAsync depends on
    /// that layout to recover the Id.
    /// </summary>
    public const string ProductPrefix = "qrmenu.p.";
    public const string TableKeyName = "qrmenu-table-key";

    /// <summary>
    /// <b>Pasif</b> (QR ile oturulabilir) masa Id'lerinin tutulduğu anahtar.
    /// </summary>
    public const string PassiveTablesKey = "floor.qr-passive-tables";

    /// <summary>
    /// Written as the author of every publish-state save.
    /// </summary>
    public const string Actor = "QR Menü";

    /// <summary>
    /// Menü şu an müşteriye açık mı? Ayarlarda açıksa VEYA yayınlanmış bir sürüm varsa (BoardOnly hariç).
    /// </summary>
    public static async Task<bool> IsQrLiveAsync(PosDbContext db, CancellationToken ct)
    {
        // If the Enabled setting is on, the state row is never read.
        if ((await GetSettingsAsync(db, ct)).Enabled) return true;
        // BoardOnly müşteriye açık menü DEĞİL — sayılmaz.
        var durum = await GetStateAsync(db, ct);
        // For example, a published version with BoardOnly set gives false.
        return durum.PublishedVersion is not null && !durum.BoardOnly;
    }

    /// <summary>Pasif (QR açık) masa Id'leri; kayıt yoksa boş.</summary>
    public static async Task<HashSet<Guid>> GetPassiveTablesAsync(PosDbContext db, CancellationToken ct)
    {
        var json = await db.IntegrationSettings.AsNoTracking()
            .Where(x => x.Key == PassiveTablesKey).Select(x => x.ValueJson).FirstOrDefaultAsync(ct);
        // A missing row, invalid JSON and a JSON null all give an empty set.
        return json is null ? new HashSet<Guid>() : TryDeserialize<List<Guid>>(json) is { } l ? [..l] : new HashSet<Guid>();
    }

    /// <summary>Bir masa için pasif aç/kapat + listeyi kaydet; tüketiciye bildirimi çağıran yapar.</summary>
    public static async Task SetTablePassiveAsync(PosDbContext db, Guid tableId, bool passive,
        DateTimeOffset now, string by, CancellationToken ct)
    {
        var set = await GetPassiveTablesAsync(db, ct);
        // Add returns false if the Id is already present and Remove returns false if it is absent,
        // so a request that changes nothing returns here without saving.
        if (!(passive ? set.Add(tableId) : set.Remove(tableId))) return; // değişmediyse yazma
        // Sorting gives the same set the same JSON text, which lets SaveAsync's text comparison
        // skip an unchanged save.
        await SaveAsync(db, PassiveTablesKey, set.OrderBy(x => x).ToList(), now, by, ct);
    }

    /// <summary>
    /// The "D" format is 36 characters: hex digits with hyphens, no braces.
    /// </summary>
    public static string ProductKey(Guid productId) => ProductPrefix + productId.ToString("D");

    // Aşağıdaki üç okuyucu "anahtar yoksa varsayılan nesne" döner.
    public static async Task<QrMenuSettingsRecord> GetSettingsAsync(PosDbContext db, CancellationToken ct)
        => await GetAsync<QrMenuSettingsRecord>(db, SettingsKey, ct) ?? new QrMenuSettingsRecord();

    public static async Task<QrMenuPublishStateRecord> GetStateAsync(PosDbContext db, CancellationToken ct)
        => await GetAsync<QrMenuPublishStateRecord>(db, StateKey, ct) ?? new QrMenuPublishStateRecord();

    public static async Task<QrProductMeta> GetProductAsync(PosDbContext db, Guid productId, CancellationToken ct)
        => await GetAsync<QrProductMeta>(db, ProductKey(productId), ct) ?? QrProductMeta.Empty;

    /// <summary>
    /// Tüm ürün-meta kayıtları; anahtarı ya da JSON'u okunamayanlar atlanır.
    /// </summary>
    public static async Task<Dictionary<Guid, QrProductMeta>> GetProductsAsync(PosDbContext db, CancellationToken ct)
    {
        var rows = await db.IntegrationSettings.AsNoTracking()
            .Where(x => x.Key.StartsWith(ProductPrefix))
            .Select(x => new { x.Key, x.ValueJson })
            .ToListAsync(ct);
        var products = new Dictionary<Guid, QrProductMeta>();
        foreach (var row in rows)
        {
            // The key is sliced after the prefix and must be an exact "D"-format Guid; other keys
            // are skipped. Hex case is ignored, so two keys differing only in case map to one Id,
            // and the later row wins.
            if (!Guid.TryParseExact(row.Key[ProductPrefix.Length..], "D", out var id)) continue;
            if (TryDeserialize<QrProductMeta>(row.ValueJson) is { } meta) products[id] = meta;
        }
        return products;
    }

    public static Task SaveSettingsAsync(PosDbContext db, QrMenuSettingsRecord value, DateTimeOffset now, string by, CancellationToken ct)
        => SaveAsync(db, SettingsKey, value, now, by, ct);

    /// <summary>
    /// Durum her zaman <see cref="Actor"/> adına yazılır.
    /// </summary>
    public static Task SaveStateAsync(PosDbContext db, QrMenuPublishStateRecord value, DateTimeOffset now, CancellationToken ct)
        => SaveAsync(db, StateKey, value, now, Actor, ct);

    /// <summary>
    /// Ürün-meta: boş (<see cref="QrProductMeta.Empty"/>) ise kaydı <b>siler</b>, değilse yazar.
    /// </summary>
    public static async Task SaveProductAsync(PosDbContext db, Guid productId, QrProductMeta meta,
        DateTimeOffset now, string by, CancellationToken ct)
    {
        if (meta.IsEmpty)
        {
            // This query is tracked because Remove needs a tracked entity.
            var existing = await db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == ProductKey(productId), ct);
            if (existing is not null) db.IntegrationSettings.Remove(existing);
            await db.SaveChangesAsync(ct);
        }
        else
        {
            await SaveAsync(db, ProductKey(productId), meta, now, by, ct);
        }
    }

    /// <summary>
    /// Anahtar yoksa ya da JSON okunamazsa <c>null</c>.
    /// </summary>
    private static async Task<T?> GetAsync<T>(PosDbContext db, string key, CancellationToken ct) where T : class
    {
        var json = await db.IntegrationSettings.AsNoTracking()
            .Where(x => x.Key == key).Select(x => x.ValueJson).FirstOrDefaultAsync(ct);
        return json is null ? null : TryDeserialize<T>(json);
    }

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading. Null properties are left out
    /// on write, and enums are written as names.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private static T? TryDeserialize<T>(string json) where T : class
    {
        // Only JsonException becomes null; any other exception still propagates.
        try { return JsonSerializer.Deserialize<T>(json, JsonOptions); } catch (JsonException) { return null; }
    }

    private static async Task SaveAsync<T>(PosDbContext db, string key, T value, DateTimeOffset now, string by, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(value, JsonOptions);
        var entity = await db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == key, ct);
        // A new row is added; an existing row is updated only if its text differs. This keeps the
        // stored time and author unchanged when the same value is saved again.
        if (entity is null) db.IntegrationSettings.Add(new IntegrationSetting(key, json, now, by));
        else if (entity.ValueJson != json) entity.Set(json, now, by);
        else return; // değişmediyse yazma
        await db.SaveChangesAsync(ct);
    }

}
