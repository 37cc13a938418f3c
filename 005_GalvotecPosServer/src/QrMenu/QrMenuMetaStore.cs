/*
 * Keeps QR menu request settings and per-category flags as JSON rows in the integration settings
 * table, keyed by one fixed key or by the category prefix plus a category GUID. Reads go through
 * ReadAsync, which returns null for a missing or unparsable row, so callers fall back to a new
 * record or QrCategoryMeta.Empty. Writes go through UpsertAsync, which serializes with
 * QrMenuStore.JsonOptions and skips the database save when the stored JSON is unchanged. Saving an
 * empty category meta deletes its row instead of writing it.
 */
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Galvotec.Pos.Server.QrMenu;

/// <summary>
/// QR MENÜ — istek ayarları ve kategori bayrakları.
///
/// İlkeler:
/// <list type="bullet">
///   <item>Ayarlar entegrasyon ayarları tablosunda JSON olarak tutulur; yeni tablo yok.</item>
///   <item>Kategori bayrakları <c>qrmenu.c.*</c> anahtarları altında saklanır ve
///         <see cref="QrMenuStore"/> ile aynı JSON ayarlarıyla yazılır.</item>
/// </list>
/// </summary>
public static class QrMenuMetaStore
{
    /// <summary>İstek türü + zil + gönder-bayrakları (JSON blob, tek anahtar).</summary>
    public const string RequestSettingsKey = "qrmenu.requests";

    /// <summary>Kategori başı bayrak anahtarlarının öneki.</summary>
    public const string CategoryPrefix = "qrmenu.c.";

    public static string CategoryKey(Guid id) => CategoryPrefix + id.ToString("D");

    public static async Task<QrRequestSettingsRecord> GetRequestSettingsAsync(
        PosDbContext db, CancellationToken ct)
        => await ReadAsync<QrRequestSettingsRecord>(db, RequestSettingsKey, ct)
            ?? new QrRequestSettingsRecord();

    public static Task SaveRequestSettingsAsync(
        PosDbContext db, QrRequestSettingsRecord value, DateTimeOffset now, string? by,
        CancellationToken ct)
        => UpsertAsync(db, RequestSettingsKey, value, now, by, ct);

    public static async Task<QrCategoryMeta> GetCategoryAsync(
        PosDbContext db, Guid id, CancellationToken ct)
        => await ReadAsync<QrCategoryMeta>(db, CategoryKey(id), ct)
            ?? QrCategoryMeta.Empty;

    /// <summary>Tüm <c>qrmenu.c.*</c> — yönetici listesi tek turda zenginleştirir.</summary>
    public static async Task<Dictionary<Guid, QrCategoryMeta>> GetCategoriesAsync(
        PosDbContext db, CancellationToken ct)
    {
        var rows = await db.IntegrationSettings
            .AsNoTracking()
            .Where(x => x.Key.StartsWith(CategoryPrefix))
            .Select(x => new { x.Key, x.ValueJson })
            .ToListAsync(ct);

        var map = new Dictionary<Guid, QrCategoryMeta>();
        foreach (var row in rows)
        {
            // Slicing off the prefix leaves only the GUID text; a key with any other suffix fails
            // the exact parse and is skipped.
            if (!Guid.TryParseExact(row.Key[CategoryPrefix.Length..], "D", out var id)) continue;
            try
            {
                var meta = JsonSerializer.Deserialize<QrCategoryMeta>(row.ValueJson, QrMenuStore.JsonOptions);
                // A stored JSON literal null deserializes to null and is left out of the map, so
                // lookups for that id fall back to the caller's default.
                if (meta is not null) map[id] = meta;
            }
            catch (JsonException) { /* bozuk blob: atla, varsayılan kalır */ }
        }
        return map;
    }

    /// <summary>
    /// Varsayılana döndürme (<see cref="QrCategoryMeta.IsEmpty"/>) bayrağı SİLER:
    /// satır yoksa kategori varsayılan davranışta kalır.
    /// </summary>
    public static async Task SaveCategoryAsync(
        PosDbContext db, Guid id, QrCategoryMeta meta, DateTimeOffset now, string? by,
        CancellationToken ct)
    {
        var key = CategoryKey(id);
        // Removing the row keeps "no row" as the one way to store the default, and
        // GetCategoryAsync then returns QrCategoryMeta.Empty.
        if (meta.IsEmpty)
        {
            var row = await db.IntegrationSettings
                .FirstOrDefaultAsync(x => x.Key == key, ct);
            if (row is not null)
            {
                db.IntegrationSettings.Remove(row);
                // SaveChangesAsync runs only when a row was found, so resetting a category that is
                // already at its default touches nothing.
                await db.SaveChangesAsync(ct);
            }
            return;
        }
        await UpsertAsync(db, key, meta, now, by, ct);
    }

    private static async Task<T?> ReadAsync<T>(
        PosDbContext db, string key, CancellationToken ct) where T : class
    {
        var json = await db.IntegrationSettings
            .AsNoTracking()
            .Where(x => x.Key == key)
            .Select(x => x.ValueJson)
            .FirstOrDefaultAsync(ct);
        // A missing row and corrupt JSON both return null, so callers cannot tell them apart.
        if (json is null) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(json, QrMenuStore.JsonOptions);
        }
        catch (JsonException)
        {
            // Bozuk blob: varsayılana dön; ayar tekrar kaydedilince blob düzelir.
            return null;
        }
    }

    private static async Task UpsertAsync<T>(
        PosDbContext db, string key, T value, DateTimeOffset now, string? by,
        CancellationToken ct)
    {
        // Change detection compares serialized strings exactly, so it relies on serialization of
        // an equal value producing the same text.
        var json = JsonSerializer.Serialize(value, QrMenuStore.JsonOptions);
        var existing = await db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == key, ct);
        if (existing is null)
        {
            db.IntegrationSettings.Add(new IntegrationSetting(key, json, now, by));
        }
        else if (existing.ValueJson != json)
        {
            existing.Set(json, now, by);
        }
        else
        {
            // An unchanged value returns before Set, so the stored timestamp and author keep their
            // old values.
            return;
        }
        // SaveChangesAsync also saves any other pending changes already tracked on the same
        // context.
        await db.SaveChangesAsync(ct);
    }
}
