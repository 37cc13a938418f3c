namespace Galvotec.Pos.Delivery.Security;

/// <summary>Yeniden oynatma önleme: bir nonce yalnız bir kez kullanılabilir.</summary>
public sealed class NonceCache(TimeProvider time, TimeSpan window) {
    private readonly Dictionary<string, DateTimeOffset> _seen = new(StringComparer.Ordinal); // nonce → geçerlilik sonu
    private readonly object _gate = new();

    /// <returns><c>true</c> nonce ilk kez kullanıldıysa (devam edilebilir).</returns>
    public bool TryUse(string nonce) {
        DateTimeOffset now = time.GetUtcNow();
        lock (_gate) {
            // Expired entries are purged only when more than 10,000 nonces are held. Below that,
            // stale entries stay until reused.
            if (_seen.Count > 10000) {
                foreach (string k in _seen.Where(kv => kv.Value < now).Select(kv => kv.Key).ToList()) _seen.Remove(k);
            }
            // A nonce becomes usable again once its window has passed.
            if (_seen.TryGetValue(nonce, out DateTimeOffset last) && last > now) return false;
            _seen[nonce] = now + window;
            return true;
        }
    }
}
