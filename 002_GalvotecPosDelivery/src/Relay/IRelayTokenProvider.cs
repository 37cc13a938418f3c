namespace Galvotec.Pos.Delivery.Relay;

/// <summary>
/// Relay bağlantısı için erişim anahtarı sağlar.
/// </summary>
public interface IRelayTokenProvider
{
    /// <summary>
    /// Call Invalidate after a rejected token so the next call renews it.
    /// </summary>
    Task<string> GetTokenAsync(CancellationToken ct = default);
    /// <summary>Anahtarı geçersiz kılar; sonraki istekte yenilenir.</summary>
    void Invalidate();
}
