/*
 * Reads and writes the table-rental on/off flag as a small JSON record stored under the
 * "table-rent" key in IntegrationSettings. Both methods use web JSON defaults, so the value
 * round-trips as camelCase, for example {"enabled":true}.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;

namespace Galvotec.Pos.Server.Services;

/// <summary>Master feature flag for table rentals, stored as an integration setting.</summary>
public static class TableRentFeature
{
    public const string Key = "table-rent";
    private sealed record State(bool Enabled);

    public static async Task<bool> EnabledAsync(PosDbContext db, CancellationToken ct)
    {
        // Read without change tracking; only the JSON column is fetched.
        string? json = await db.IntegrationSettings.AsNoTracking().Where(s => s.Key == Key).Select(s => s.ValueJson).FirstOrDefaultAsync(ct);
        if (json is null)
        {
            // No stored row means the feature is off.
            return false;
        }
        try
        {
            return JsonSerializer.Deserialize<State>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))?.Enabled ?? false;
        }
        catch (JsonException)
        {
            // Malformed JSON, like a literal null, reads as disabled instead of throwing.
            return false;
        }
    }

    /// <summary>
    /// Only stages an insert or an update on the context; nothing is stored until the caller saves
    /// changes.
    /// </summary>
    public static async Task SetAsync(PosDbContext db, bool enabled, DateTimeOffset now, string by, CancellationToken ct)
    {
        string json = JsonSerializer.Serialize(new State(enabled), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        IntegrationSetting? setting = await db.IntegrationSettings.FirstOrDefaultAsync(s => s.Key == Key, ct);
        if (setting is null)
        {
            db.IntegrationSettings.Add(new IntegrationSetting(Key, json, now, by));
        }
        else
        {
            setting.Set(json, now, by);
        }
    }
}
