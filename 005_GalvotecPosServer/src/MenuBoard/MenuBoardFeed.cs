using System.Text.Json;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.MenuBoard
{
    /// <summary>
    /// Menu screen feed switch, kept in the IntegrationSettings key/value table.
    /// Missing value or wrong value closes the feed.
    /// </summary>
    public static class MenuBoardFeed
    {
        /// <summary>Switch key.</summary>
        public const string Key = "menuboard.feed";

        /// <summary>Is the feed open. Missing value or wrong value closes it.</summary>
        public static async Task<bool> GetAsync(PosDbContext db, CancellationToken ct)
        {
            var json = await db.IntegrationSettings.AsNoTracking()
                .Where(s => s.Key == Key)
                .Select(s => s.ValueJson)
                .FirstOrDefaultAsync(ct);
            // Returns false when no row matches or ValueJson is null, so the feed is closed by
            // default until SetAsync stores true.
            if (json is null) return false;
            // A malformed value closes the feed rather than failing the caller. JSON null also
            // reads as false, the default for bool.
            try { return JsonSerializer.Deserialize<bool>(json); }
            catch (JsonException) { return false; }
        }

        /// <summary>
        /// Sets the feed switch; saves and returns true only if the value changed.
        /// </summary>
        public static async Task<bool> SetAsync(PosDbContext db, bool value, DateTimeOffset now, CancellationToken ct)
        {
            // Stored as the JSON literals "true" and "false", so GetAsync reads them back and
            // ValueJson compares as plain text.
            var json = value ? "true" : "false";
            var row = await db.IntegrationSettings.FirstOrDefaultAsync(s => s.Key == Key, ct);
            if (row is null)
            {
                // A missing row already reads as closed, so switching off with no row writes
                // nothing and reports no change.
                if (!value) return false;
                db.IntegrationSettings.Add(new IntegrationSetting(Key, json, now, "-"));
            }
            else if (row.ValueJson != json)
            {
                row.Set(json, now, "-");
            }
            else return false;

            // Reached only when a row is added or its value changes; an unchanged value returns
            // false without a database write.
            await db.SaveChangesAsync(ct);
            return true;
        }
    }
}
