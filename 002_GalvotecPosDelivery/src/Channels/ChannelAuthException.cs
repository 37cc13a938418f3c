namespace Galvotec.Pos.Delivery.Channels;

/// <summary>
/// Bir kanaldan alınan kimlik doğrulama hatası. <see cref="Retryable"/>, yeniden denemenin anlamlı
/// olup olmadığını taşır.
/// </summary>
internal sealed class ChannelAuthException : Exception
{
    public ChannelAuthException(string message, bool retryable)
        : base(message)
    {
        // Lets a caller treat an auth failure as transient, for example a token endpoint outage,
        // or as final, for example rejected credentials.
        Retryable = retryable;
    }

    public bool Retryable { get; }
}
