using System.Text.Json;
using System.Text.Json.Serialization;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Integration.Connections;

/// <summary>Подключение к программе лояльности: флаг в БД точки под ключом <see cref="SettingKey"/>,
/// который при конфигурации переносится в <see cref="LoyaltyOptions"/>.</summary>
public sealed class LoyaltyConnectionStore
{
    /// <summary>Ключ в существующем <see cref="IntegrationSetting"/>.</summary>
    public const string SettingKey = "loyalty.connection";

    /// <summary>
    /// Web defaults store the flag as camelCase "enabled" in ValueJson.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Volatile because Load, Save and Reset replace the record while PostConfigure may read it on
    /// another thread. The record is immutable, so swapping the reference is enough.
    /// </summary>
    private volatile Record? _current;

    /// <summary>Текущее подключение; <c>null</c> — не загружено или не сохранено: <see cref="LoyaltyOptions"/>
    /// остаются без изменений (<see cref="LoyaltyConnectionPostConfigure"/>).</summary>
    public Record? Current => _current;

    /// <summary>Сохраняемое состояние подключения; <see cref="LoyaltyConnectionPostConfigure"/> переносит
    /// этот флаг в <see cref="LoyaltyOptions"/>.</summary>
    public sealed record Record(bool Enabled);

    /// <summary>Подгрузка из БД при старте.</summary>
    public async Task LoadAsync(PosDbContext db, CancellationToken ct)
    {
        var row = await db.IntegrationSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Key == SettingKey, ct);
        // No row leaves Current null, so LoyaltyOptions keep their configured value. A stored JSON
        // null also yields null.
        _current = row is null ? null : JsonSerializer.Deserialize<Record>(row.ValueJson, JsonOptions);
    }

    /// <summary>Сброс подключения к состоянию «не подключено»: удаление строки с ключом
    /// <see cref="SettingKey"/>, если она есть, и обнуление <see cref="Current"/>. При сбое записи
    /// <see cref="Current"/> не меняется.</summary>
    public async Task ResetAsync(PosDbContext db, CancellationToken ct)
    {
        var row = await db.IntegrationSettings.FirstOrDefaultAsync(r => r.Key == SettingKey, ct);
        if (row is not null)
        {
            db.IntegrationSettings.Remove(row);
            // If the write throws, the next line is never reached and Current keeps its old value.
            await db.SaveChangesAsync(ct);
        }
        // Also runs when no row existed, so a reset always ends with Current null.
        _current = null;
    }

    /// <summary>UPSERT строки-настройки; <see cref="Current"/> обновляется только после успешной записи.</summary>
    public async Task SaveAsync(
        PosDbContext db,
        Record record,
        string by,
        DateTimeOffset now,
        CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(record, JsonOptions);
        // Only one row per SettingKey is expected; an existing row is updated in place.
        var row = await db.IntegrationSettings.FirstOrDefaultAsync(r => r.Key == SettingKey, ct);
        if (row is null)
            db.IntegrationSettings.Add(new IntegrationSetting(SettingKey, json, now, by));
        else
            row.Set(json, now, by);
        await db.SaveChangesAsync(ct);
        // Assigned only after SaveChangesAsync succeeds, so memory never runs ahead of the
        // database.
        _current = record;
    }
}

/// <summary>Переносит сохранённый флаг подключения в <see cref="LoyaltyOptions"/>; без сохранённой
/// записи параметры не меняются.</summary>
public sealed class LoyaltyConnectionPostConfigure : IPostConfigureOptions<LoyaltyOptions>
{
    private readonly LoyaltyConnectionStore _store;

    public LoyaltyConnectionPostConfigure(LoyaltyConnectionStore store) => _store = store;

    public void PostConfigure(string? name, LoyaltyOptions options)
    {
        // PostConfigure runs only when an options instance is built. A later change to Current
        // reaches only instances built afterwards, and a null Current keeps the configured
        // Enabled.
        if (_store.Current is { } c)
            options.Enabled = c.Enabled;
    }
}
