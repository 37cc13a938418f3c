namespace Galvotec.Pos.Server.QrMenu;

/// <summary>
/// Menü, QR ayarı, görsel ya da kampanya değişince yayıncıyı (<see cref="QrMenuPublisher"/>)
/// uyandırır. Bekleyen en fazla bir uyandırma tutulur; yayıncı uyanınca son hali bir kez yayınlar.
/// </summary>
public sealed class QrMenuSignal
{
    private readonly SemaphoreSlim _pending = new(0, 1);

    public void Changed()
    {
        try { _pending.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>Sinyal geldiyse true, önce <paramref name="timeout"/> dolduysa false.</summary>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct) => _pending.WaitAsync(timeout, ct);
}
