using System.Globalization;
using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// How long a request waits synchronously for a background job. The configured seconds are the
/// ceiling; a client may ask for less with <c>Prefer: wait=N</c> (RFC 7240).
/// </summary>
public static class RequestWait
{
    public static TimeSpan Resolve(HttpContext? http, int configuredSeconds)
    {
        var seconds = Math.Max(1, configuredSeconds);
        if (http is not null)
        {
            foreach (var value in http.Request.Headers[PosApi.PreferHeader])
            {
                foreach (var part in (value ?? string.Empty).Split(',', ';'))
                {
                    var pref = part.Trim();
                    if (pref.StartsWith("wait=", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(pref.AsSpan(5), NumberStyles.None, CultureInfo.InvariantCulture, out var wait))
                        seconds = Math.Min(seconds, wait);
                }
            }
        }
        return TimeSpan.FromSeconds(seconds);
    }
}
