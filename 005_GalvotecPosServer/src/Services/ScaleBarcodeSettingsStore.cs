/*
 * Reads and writes the weighed-product barcode setting as one JSON row in IntegrationSettings,
 * keyed by ScaleBarcodeSettings.Key. FindAsync returns the stored DTO or null, and GetAsync falls
 * back to the standard default on null. SaveAsync serializes with the same PosJson options that
 * FindAsync uses, so a saved value reads back the same way.
 */
using System.Text.Json;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Menu;
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Data;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Tartılı ürün barkodu ayarı — IntegrationSetting (JSON) tablosunda tutulur.
/// Veri yoksa standart ayar döner.
/// </summary>
public static class ScaleBarcodeSettingsStore
{
    /// <summary>Kayıtlı ayar — yoksa null.</summary>
    public static async Task<ScaleBarcodeSettingsDto?> FindAsync(PosDbContext db, CancellationToken ct)
    {
        var json = await db.IntegrationSettings.AsNoTracking()
            .Where(x => x.Key == ScaleBarcodeSettings.Key)
            .Select(x => x.ValueJson)
            .FirstOrDefaultAsync(ct);
        // A missing row, or one whose JSON is empty or whitespace, counts as no setting, so
        // GetAsync returns the default.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // A stored JSON literal null deserializes to null, which also leads GetAsync to the
            // default.
            return JsonSerializer.Deserialize<ScaleBarcodeSettingsDto>(json, PosJson.Options);
        }
        catch (JsonException)
        {
            return null; // bozuk JSON → kayıt yok sayılır
        }
    }

    /// <summary>Aktif ayar — kayıt yoksa standart.</summary>
    public static async Task<ScaleBarcodeSettingsDto> GetAsync(PosDbContext db, CancellationToken ct) =>
        await FindAsync(db, ct) ?? ScaleBarcodeStandard.Default;

    /// <summary>Upsert.</summary>
    public static async Task SaveAsync(PosDbContext db, ScaleBarcodeSettingsDto settings, DateTimeOffset now, string? by, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(settings, PosJson.Options);
        // The row is loaded with tracking on purpose: row.Set changes the tracked entity, and
        // SaveChangesAsync writes those changes as an update.
        var row = await db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == ScaleBarcodeSettings.Key, ct);
        // When no row exists yet, a new one is added under the fixed key, so this method either
        // inserts or updates.
        if (row is null) db.IntegrationSettings.Add(new IntegrationSetting(ScaleBarcodeSettings.Key, json, now, by));
        else row.Set(json, now, by);
        await db.SaveChangesAsync(ct);
    }
}
