/*
 * Keeps three in-process maps: one-time tickets bound to a device, cloud-request nonces keyed by
 * request id, and per-device timestamps of recent starts for rate limiting. Issue hands out a raw
 * ticket but stores only its SHA-256 hex, and Take removes that entry the first time the ticket is
 * presented. Expired tickets and cloud entries are purged only by Sweep, which runs on each Issue.
 * All times come from the injected TimeProvider.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Galvotec.Pos.Licensing.Crypto;

namespace Galvotec.Pos.Server.Security;

/// <summary>
/// Jednorazowe, krótkotrwałe bilety na wymuszenie PIN-u na terminalu.
/// Trzymane w pamięci procesu.
/// </summary>
public sealed class PinRecoveryTickets
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<string, Entry> _tickets = new(StringComparer.Ordinal);
    /// <summary>requestId → (terminal, nonce, wygasa).</summary>
    private readonly ConcurrentDictionary<Guid, (Guid Device, string Nonce, DateTimeOffset Expires)> _cloud = new();
    /// <summary>limit: 3 zdalne odzyskania na terminal na 10 minut.</summary>
    private readonly ConcurrentDictionary<Guid, List<DateTimeOffset>> _starts = new();

    public sealed record Entry(Guid DeviceId, string Method, DateTimeOffset ExpiresAt,
        DateTimeOffset? CodeVersion, string? ApprovedBy);

    public PinRecoveryTickets(TimeProvider time) => _time = time;

    public (string Ticket, DateTimeOffset ExpiresAt) Issue(Guid deviceId, string method,
        DateTimeOffset? codeVersion = null, string? approvedBy = null)
    {
        Sweep();
        // The ticket is 32 random bytes in base64url form; only its hash is kept as the key.
        var raw = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
        var expires = _time.GetUtcNow().Add(Lifetime);
        _tickets[Hash(raw)] = new Entry(deviceId, method, expires, codeVersion, approvedBy);
        return (raw, expires);
    }

    public Entry? Take(string ticket, Guid deviceId)
    {
        // TryRemove runs before the device and expiry checks, so a ticket is used up even when it
        // is then rejected.
        if (string.IsNullOrEmpty(ticket) || !_tickets.TryRemove(Hash(ticket), out var entry))
            return null;
        return entry.DeviceId == deviceId && entry.ExpiresAt > _time.GetUtcNow() ? entry : null;
    }

    public void RememberCloud(Guid requestId, Guid deviceId, string nonce)
        => _cloud[requestId] = (deviceId, nonce, _time.GetUtcNow().AddSeconds(1020));

    /// <summary>
    /// This lookup leaves the entry in place; it is dropped by ForgetCloud or by a later Sweep
    /// after it expires.
    /// </summary>
    public string? CloudNonce(Guid requestId, Guid deviceId)
        => _cloud.TryGetValue(requestId, out var e) && e.Device == deviceId && e.Expires > _time.GetUtcNow()
            ? e.Nonce : null;

    public void ForgetCloud(Guid requestId) => _cloud.TryRemove(requestId, out _);

    public bool TryRegisterStart(Guid deviceId)
    {
        var now = _time.GetUtcNow();
        var list = _starts.GetOrAdd(deviceId, _ => new List<DateTimeOffset>());
        // The lock protects the per-device List, which is not thread-safe. In this sliding window,
        // with starts at minutes 0, 2 and 5, a start at minute 9 is refused, while one at 10:01 is
        // allowed because the minute-0 entry has dropped out.
        lock (list)
        {
            list.RemoveAll(t => t < now.AddMinutes(-10));
            if (list.Count >= 3) return false;
            list.Add(now);
            return true;
        }
    }

    private void Sweep()
    {
        var now = _time.GetUtcNow();
        foreach (var (key, entry) in _tickets)
            if (entry.ExpiresAt <= now) _tickets.TryRemove(key, out _);
        foreach (var (key, entry) in _cloud)
            if (entry.Expires <= now) _cloud.TryRemove(key, out _);
    }

    /// <summary>
    /// Hex output is uppercase, so lookups stay consistent under the Ordinal comparer.
    /// </summary>
    private static string Hash(string raw) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
}
