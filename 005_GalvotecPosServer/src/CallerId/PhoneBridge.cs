/*
 * Exposes two anonymous POST endpoints for a caller-ID phone bridge device and authenticates each
 * call with an HMAC-SHA256 signature over timestamp, method, path and body hash. Both handlers
 * first run ReadVerified. It checks the caller IP's failure count, parses headers, caps the body,
 * checks clock skew and loads the device's stored key. It then compares signatures in constant
 * time and checks device state, kind and request rate. Only after that is the JSON body
 * deserialized and handed to CallerIdHost. Two static dictionaries hold per-minute counts shared
 * by all requests in the process, and Reset empties both.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Routing;

namespace Galvotec.Pos.Server.CallerId;

public static class PhoneBridge
{
    public const string DeviceIdHeader = "X-Pelrito-Device";
    public const string TimestampHeader = "X-Pelrito-Timestamp";
    public const string SignatureHeader = "X-Pelrito-Signature";
    public static readonly TimeSpan ClockSkew = TimeSpan.FromSeconds(120);
    public const int MaxRequestsPerMinute = 30;
    private const int MaxRequestBytes = 4096;
    public const int MaxFailuresPerMinute = 30;
    /// <summary>
    /// Per-device count of requests that passed signature checks, keyed by Unix minute.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, (long Minute, int Count)> Requests = new();
    /// <summary>
    /// Per-IP count of failed verifications, keyed by Unix minute.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Minute, int Count)> Failures = new();

    internal static void Reset()
    {
        Requests.Clear();
        Failures.Clear();
    }

    /// <summary>
    /// Removes every entry from an earlier minute, then starts or increments the key's count for
    /// this minute and reports whether it now exceeds the limit. The count rises even when the
    /// result is true, so the 31st call in one minute gives 31 &gt; 30 and returns true.
    /// </summary>
    private static bool Limited<T>(ConcurrentDictionary<T, (long Minute, int Count)> map, T key, long minute, int limit)
        where T : notnull
    {
        foreach (var stale in map.Where(x => x.Value.Minute < minute).Select(x => x.Key).ToList())
            map.TryRemove(stale, out _);

        // A stored entry from a different minute restarts at 1 instead of carrying over.
        return map.AddOrUpdate(key, _ => (minute, 1), (_, x) => x.Minute == minute ? (minute, x.Count + 1) : (minute, 1)).Count > limit;
    }

    public static string Sign(byte[] key, long timestamp, string method, string path, ReadOnlySpan<byte> body)
    {
        // Newline-joined timestamp, upper-case method, path and lower-case hex SHA-256 of the
        // body; the client must build the same string byte for byte.
        var canonical = $"{timestamp}\n{method.ToUpperInvariant()}\n{path}\n{Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant()}";
        return Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(canonical)));
    }

    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapPost(AppPaths.CallerIdBridgeBind, BindAsync).AllowAnonymous().WithTags(AppPaths.CallerIdOpenApiTag).WithSummary(AppPaths.CallerIdOpenApiTag);
        app.MapPost(AppPaths.CallerIdBridgeHeartbeat, Heartbeat).AllowAnonymous().WithTags(AppPaths.CallerIdOpenApiTag).WithSummary(AppPaths.CallerIdOpenApiTag);
    }

    private static async Task<(Guid deviceId, byte[] body, IResult? problem)> ReadVerified(
        HttpContext http, PosDbContext db, TimeProvider time, CancellationToken ct)
    {
        var headers = http.Request.Headers;
        var now = time.GetUtcNow();
        // Fixed windows: second 119 is minute 1, and second 120 starts minute 2.
        var minute = now.ToUnixTimeSeconds() / 60;
        var ip = http.Connection.RemoteIpAddress?.ToString() ?? "unknown";

        // Only reads the count, with >=, so the 31st request in a minute is refused after 30
        // recorded failures.
        if (Failures.TryGetValue(ip, out var ipFailures) && ipFailures.Minute == minute && ipFailures.Count >= MaxFailuresPerMinute)
            return (Guid.Empty, [], Fail(429, "rate_limited", "İstek sınırı aşıldı."));

        Guid deviceId;
        if (!Guid.TryParse(headers[DeviceIdHeader], out deviceId)
            || !long.TryParse(headers[TimestampHeader], out var ts)
            || string.IsNullOrEmpty(headers[SignatureHeader]))
            return (Guid.Empty, [], FailAndCount(Unauthorized(), ip, minute));

        // A missing Content-Length compares as false, so the buffered length check below still
        // enforces the cap.
        if (http.Request.ContentLength > MaxRequestBytes)
            return (deviceId, [], FailAndCount(Fail(413, ErrorCodes.ValidationFailed, "İstek gövdesi çok büyük."), ip, minute));

        using var buffer = new MemoryStream();
        await http.Request.Body.CopyToAsync(buffer, ct);
        if (buffer.Length > MaxRequestBytes)
            return (deviceId, [], FailAndCount(Fail(413, ErrorCodes.ValidationFailed, "İstek gövdesi çok büyük."), ip, minute));
        var body = buffer.ToArray();

        // Timestamps off by more than 120 seconds in either direction fail: ts 1000 at now 1121
        // gives 121 and is rejected.
        if (Math.Abs(now.ToUnixTimeSeconds() - ts) > ClockSkew.TotalSeconds)
            return (deviceId, body, FailAndCount(Unauthorized(), ip, minute));

        var device = await db.Devices.AsNoTracking()
            .Where(x => x.Id == deviceId).Select(x => new { x.SecretHash, x.IsActive, x.Kind })
            .FirstOrDefaultAsync(ct);
        if (device is null)
            return (deviceId, body, FailAndCount(Unauthorized(), ip, minute));

        byte[] mac;
        byte[] got;
        try
        {
            // The stored hex value is decoded and used directly as the HMAC key. Bad hex in
            // storage or bad base64 in the header both end as Unauthorized.
            mac = Convert.FromBase64String(Sign(Convert.FromHexString(device.SecretHash), ts, http.Request.Method, http.Request.Path.Value ?? string.Empty, body));
            got = Convert.FromBase64String(headers[SignatureHeader].ToString());
        }
        catch (FormatException)
        {
            return (deviceId, body, FailAndCount(Unauthorized(), ip, minute));
        }

        // FixedTimeEquals also returns false when the lengths differ, such as a truncated
        // signature.
        if (!CryptographicOperations.FixedTimeEquals(mac, got))
            return (deviceId, body, FailAndCount(Unauthorized(), ip, minute));
        // From here on, failures follow a valid signature and are not counted against the IP.
        if (!device.IsActive)
            return (deviceId, body, Fail(401, Galvotec.Pos.Server.Infrastructure.DomainCodes.DeviceDisabled, "Cihaz etkin değil."));
        if (device.Kind != DeviceKind.CallerId)
            return (deviceId, body, Fail(403, ErrorCodes.PermissionDenied, "Bu cihaz ile bu işlem yapılamaz."));
        if (Limited(Requests, deviceId, minute, MaxRequestsPerMinute))
            return (deviceId, body, Fail(429, "rate_limited", "İstek sınırı aşıldı."));

        return (deviceId, body, null);
    }

    private static async Task<IResult> BindAsync(HttpContext http, PosDbContext db, CallerIdHost host, TimeProvider time, CancellationToken ct)
    {
        var (deviceId, body, problem) = await ReadVerified(http, db, time, ct);
        if (problem is not null) return problem;
        BridgeCallRequest? call;
        try { call = JsonSerializer.Deserialize<BridgeCallRequest>(body, PosJson.Options); }
        catch (JsonException) { call = null; }
        if (call is null || call.CallKey == Guid.Empty)
            return Fail(400, ErrorCodes.ValidationFailed, "İstek geçersiz.");
        // A false result from the host means no active pairing and becomes 409.
        return await host.AcceptBridgeCallAsync(deviceId, call, ct) ? Results.Accepted() : Fail(409, "not_connected", "Telefon eşlemesi aktif değil.");
    }

    private static async Task<IResult> Heartbeat(HttpContext http, PosDbContext db, CallerIdHost host, TimeProvider time, CancellationToken ct)
    {
        var (deviceId, body, problem) = await ReadVerified(http, db, time, ct);
        if (problem is not null) return problem;
        BridgeHeartbeatRequest? beat;
        try { beat = JsonSerializer.Deserialize<BridgeHeartbeatRequest>(body, PosJson.Options); }
        catch (JsonException) { beat = null; }
        // A JSON null or unparsable body both give 400.
        if (beat is null) return Fail(400, ErrorCodes.ValidationFailed, "İstek geçersiz.");
        host.BridgeHeartbeat(deviceId, beat);
        return Results.NoContent();
    }

    private static IResult Unauthorized()
        => Fail(401, ErrorCodes.Unauthorized, "Zaman veya imza geçersiz.");

    private static IResult Fail(int status, string code, string title)
        => Results.Json(new PosProblemDetails { Status = status, Code = code, Title = title }, PosJson.Options, PosJson.ProblemContentType, status);

    private static IResult FailAndCount(IResult problem, string ip, long minute)
    {
        // The over-limit result is ignored here; blocking takes effect at the IP check on later
        // requests.
        Limited(Failures, ip, minute, MaxFailuresPerMinute);
        return problem;
    }
}
