namespace Galvotec.Pos.Server.Integration.Loyalty;

/// <summary>
/// Cache em memória do <see cref="CloudCounterTopUpSettings"/>, com idade máxima decidida a cada leitura.
/// </summary>
public sealed class LoyaltyCounterSettingsCache
{
    private readonly object gate = new();
    private CloudCounterTopUpSettings? cached;
    private DateTimeOffset storedAt;

    /// <summary>Última cópia, se ainda dentro do <paramref name="maxAge"/>; senão null.</summary>
    public CloudCounterTopUpSettings? Get(TimeSpan maxAge)
    {
        lock (this.gate)
            return this.cached is not null && DateTimeOffset.UtcNow - this.storedAt < maxAge ? this.cached : null;
    }

    public void Set(CloudCounterTopUpSettings value)
    {
        lock (this.gate) { this.cached = value; this.storedAt = DateTimeOffset.UtcNow; }
    }

    public void Clear()
    {
        // Only the value is cleared; storedAt is left as is, since Get checks for null first.
        lock (this.gate) this.cached = null;
    }
}
