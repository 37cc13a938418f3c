namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// Ağ tekrarları boyunca aynı kalan Idempotency-Key; deneme sayısını ve
/// sunucunun isteği tekrar (replay) olarak yanıtlayıp yanıtlamadığını tutar.
/// </summary>
public sealed class IdempotencyToken
{
    private readonly Guid _id;
    private readonly string _key;
    private int _replayed;
    private int _attempts;

    /// <summary>
    /// The key text is fixed once here, so every retry sends the identical "D"-format string.
    /// </summary>
    private IdempotencyToken(Guid id)
    {
        _id = id;
        _key = id.ToString("D");
    }

    public static IdempotencyToken New() => new IdempotencyToken(Guid.NewGuid());

    public Guid Id => _id;
    public string Key => _key;
    public int Attempts => Volatile.Read(ref _attempts);
    public bool Replayed => Volatile.Read(ref _replayed) == 1;

    /// <summary>
    /// Interlocked, because attempts can be counted from a thread other than the one reading them.
    /// </summary>
    internal void RegisterAttempt() => Interlocked.Increment(ref _attempts);
    /// <summary>
    /// Only ever sets the flag to 1, so calling it again changes nothing.
    /// </summary>
    internal void MarkReplayed() => Interlocked.Exchange(ref _replayed, 1);
    public override string ToString() => Key;
}
