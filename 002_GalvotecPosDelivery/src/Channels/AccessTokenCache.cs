using Galvotec.Pos.Delivery.Security;

namespace Galvotec.Pos.Delivery.Channels;

/// <summary>
/// Süreli erişim anahtarı (access token) önbelleği. Kayıtlar, verilen anahtarın SHA-256 özetiyle
/// tutulur; <see cref="GetOrCreateAsync"/> tek bir kilitle korunur ve aynı anda en fazla bir fabrika
/// çağrılır. Yenileme, ömrün onda biri (en az 30 saniye) kadar erken yapılır.
/// </summary>
public sealed class AccessTokenCache
{
    /// <summary>
    /// With this fraction a one-hour token is refreshed 360 seconds early; any lifetime under 300
    /// seconds hits the 30-second floor instead.
    /// </summary>
    private const double RefreshFraction = 0.1;

    private readonly TimeProvider _time;
    private readonly Dictionary<string, (string Token, DateTimeOffset ValidUntil)> _tokens;
    private readonly SemaphoreSlim _lock;

    public AccessTokenCache(TimeProvider time)
    {
        _time = time;
        _tokens = new Dictionary<string, (string, DateTimeOffset)>(StringComparer.Ordinal);
        _lock = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Anahtarın geçerli erişim anahtarını döndürür; yoksa/süresi dolmuşsa
    /// <paramref name="factory"/> ile alınır ve önbelleğe yazılır.
    /// </summary>
    public async Task<string> GetOrCreateAsync(
        string key,
        Func<CancellationToken, Task<(string Token, TimeSpan Lifetime)>> factory,
        CancellationToken ct)
    {
        // Entries are keyed by a hash of the key, so the raw key string is not held in the
        // dictionary.
        var cacheKey = HmacSigner.Sha256Hex(key);
        // One lock serves all keys, so a slow factory for one key also delays lookups for every
        // other key.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var now = _time.GetUtcNow();
            if (_tokens.TryGetValue(cacheKey, out var cached) && cached.ValidUntil > now)
            {
                return cached.Token;
            }

            // The factory runs inside the lock; if it throws, nothing is cached and the lock is
            // still released.
            var (token, lifetime) = await factory(ct).ConfigureAwait(false);
            // For a 20-second lifetime the 30-second floor makes ValidUntil earlier than now, so
            // the token is returned once but fetched again on the next call.
            var refresh = TimeSpan.FromSeconds(Math.Max(30, lifetime.TotalSeconds * RefreshFraction));
            _tokens[cacheKey] = (token, now + lifetime - refresh);
            return token;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Önbellekteki erişim anahtarını siler; sonraki çağrı yenisini alır.</summary>
    public void Invalidate(string key)
    {
        var cacheKey = HmacSigner.Sha256Hex(key);
        // This waits synchronously on the same lock, so it blocks while a factory call is in
        // progress.
        _lock.Wait();
        try
        {
            _tokens.Remove(cacheKey);
        }
        finally
        {
            _lock.Release();
        }
    }
}
