/*
 * Keeps quick PIN login state as JSON rows in the IntegrationSettings table: one on/off flag, plus
 * one failed-attempt record per device whose key is the prefix followed by the device id. Reads
 * use untracked queries and fall back to "disabled" or "no attempts" when a row is missing, blank
 * or malformed. SetEnabledAsync upserts the flag and adds a security event, then saves both in one
 * SaveChangesAsync call. Attempts is immutable, so each failure returns a new record that the
 * caller must persist.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Security;

/// <summary>
/// Optional quick sign-in with the user's own PIN. Off by default: a missing
/// or unreadable setting counts as disabled.
/// Failed PIN attempts are throttled per device.
/// </summary>
public static class QuickPinLogin
{
    public const string SettingKey = "security.quick-pin-login";

    /// <summary>One attempt stream per device.</summary>
    public const string AttemptsKeyPrefix = "security.quick-pin-attempts.";

    /// <summary>
    /// Reaching this count of consecutive failures swaps the delay for a fixed lockout of
    /// LockoutDuration.
    /// </summary>
    public const int MaxFailedAttempts = 5;
    public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);

    /// <summary>Serialises the whole verify transaction.</summary>
    public static readonly SemaphoreSlim Gate = new(1, 1);

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static async Task<bool> IsEnabledAsync(PosDbContext db, CancellationToken ct)
    {
        var raw = await db.IntegrationSettings.AsNoTracking()
            .Where(s => s.Key == SettingKey)
            .Select(s => s.ValueJson)
            .FirstOrDefaultAsync(ct);
        if (string.IsNullOrWhiteSpace(raw)) return false;
        try
        {
            // A stored JSON "null" deserialises to null, and "?.Enabled == true" turns that into
            // false.
            return JsonSerializer.Deserialize<EnabledState>(raw, JsonOptions)?.Enabled == true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static async Task SetEnabledAsync(
        PosDbContext db, bool enabled, DateTimeOffset now, string by, CancellationToken ct)
    {
        // The current flag is read before the upsert so the security event can record the previous
        // value.
        var was = await IsEnabledAsync(db, ct);
        var json = JsonSerializer.Serialize(new EnabledState(enabled), JsonOptions);
        // This query is tracked, unlike the reads, so the change made by row.Set is picked up by
        // SaveChangesAsync.
        var row = await db.IntegrationSettings.FirstOrDefaultAsync(s => s.Key == SettingKey, ct);
        if (row is null)
        {
            db.IntegrationSettings.Add(new IntegrationSetting(SettingKey, json, now, by));
        }
        else
        {
            row.Set(json, now, by);
        }

        // Every change leaves a trace.
        db.AddSecurityEvent("QuickPin.Setting.Changed", "IntegrationSetting", SettingKey,
            new { enabled, previous = was });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so the key is always the same for a
    /// given device.
    /// </summary>
    private static string KeyFor(Guid deviceId) => AttemptsKeyPrefix + deviceId.ToString("N");

    public static async Task<Attempts> LoadAttemptsAsync(PosDbContext db, Guid deviceId, CancellationToken ct)
    {
        var key = KeyFor(deviceId);
        var raw = await db.IntegrationSettings.AsNoTracking()
            .Where(s => s.Key == key)
            .Select(s => s.ValueJson)
            .FirstOrDefaultAsync(ct);
        if (string.IsNullOrWhiteSpace(raw)) return Attempts.None;
        try
        {
            // A stored JSON "null" also maps to None rather than to a null record.
            return JsonSerializer.Deserialize<Attempts>(raw, JsonOptions) ?? Attempts.None;
        }
        catch (JsonException)
        {
            // A bad row never locks anyone out.
            return Attempts.None;
        }
    }

    /// <summary>The per-device attempt stream.</summary>
    public sealed record Attempts(int Failed, DateTimeOffset? NextAttemptAt, DateTimeOffset? LockedUntil)
    {
        /// <summary>
        /// None is the clean state: no failures, no delay and no lock.
        /// </summary>
        public static Attempts None { get; } = new(0, null, null);

        public void EnsureCanAttempt(DateTimeOffset now) =>
            AttemptThrottle.EnsureCanAttempt(LockedUntil, NextAttemptAt, now);

        public Attempts Failure(DateTimeOffset now)
        {
            var failed = Failed + 1;
            // For example, with Failed = 4 the next failure makes failed = 5, which locks the
            // device until now + 15 minutes and resets the counter to 0.
            if (failed >= MaxFailedAttempts)
            {
                return new Attempts(0, null, now.Add(LockoutDuration));
            }

            var delay = AttemptThrottle.DelayAfter(failed);
            // When the throttle returns a zero delay, NextAttemptAt stays null, so the next
            // attempt is not held back.
            return new Attempts(failed, delay > TimeSpan.Zero ? now.Add(delay) : null, null);
        }

        /// <summary>(RetryAfter in seconds, LockedUntil) for the recovery view.</summary>
        public (int RetryAfterSeconds, DateTimeOffset? LockedUntil) Remaining(DateTimeOffset now) =>
            PinAttemptMath.Combine(now, null, (Failed, LockedUntil, MaxFailedAttempts));
    }

    private sealed record EnabledState(bool Enabled);
}
