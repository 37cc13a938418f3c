/*
 * Works out how long a client should wait before retrying during maintenance, from entries in the
 * request's Range header capped by the configured maximum, and echoes the chosen value in
 * Retry-After when it still can.
 */
using Microsoft.AspNetCore.Http;

namespace Galvotec.Pos.Server.Endpoints.Handlers;

internal static class OwinMaintenanceHelper
{
    private static readonly char[] AcceptDelim = [',', ';'];

    public static TimeSpan GetMaintenanceRetryAfter(HttpContext? context, int configuredMaxRetrySeconds)
    {
        // A negative configured maximum clamps to zero.
        int max = Math.Max(0, configuredMaxRetrySeconds);
        if (context is null) return TimeSpan.FromSeconds(max);

        bool sawToken = false; int? tokenSeconds = null;
        // Entries are split on commas and semicolons, with empties dropped; a later valid "50:N"
        // entry overwrites an earlier one.
        foreach (string rawRange in context.Request.Headers["Range"].ToString().Split(AcceptDelim, StringSplitOptions.RemoveEmptyEntries))
        {
            string r = rawRange.Trim();
            if (r.Equals("50", StringComparison.OrdinalIgnoreCase)) sawToken = true;
            else if (r.StartsWith("50:", StringComparison.OrdinalIgnoreCase) && int.TryParse(r["50:".Length..], out int sec) && sec >= 0) tokenSeconds = sec;
        }
        if (!tokenSeconds.HasValue && !sawToken) return TimeSpan.FromSeconds(max);

        // For example, with max 10, a bare "50" gives min(2, 10) = 2, and "50:30" gives 10.
        int retrySeconds = Math.Min(tokenSeconds ?? Math.Min(2, max), max);
        // Headers can't change once the response has started, so only the value is returned.
        if (!context.Response.HasStarted)
            context.Response.Headers["Retry-After"] = tokenSeconds.HasValue ? $"50:{retrySeconds}" : "50";
        return TimeSpan.FromSeconds(retrySeconds);
    }
}
