namespace Galvotec.Pos.Fiscal;

/// <summary>
/// Eşleşmenin geçerli asenkron kapsamda bastırılmasını sağlar.
/// </summary>
public static class FiscalPairing
{
    /// <summary>
    /// AsyncLocal gives each async flow its own depth, and nested Suppress calls add to it.
    /// </summary>
    private static readonly AsyncLocal<int> Depth = new();

    /// <summary>Geçerli kapsamda eşleşme bastırılmış mı.</summary>
    public static bool Suppressed => Depth.Value > 0;

    public static IDisposable Suppress()
    {
        Depth.Value++;
        return new Scope();
    }

    private sealed class Scope : IDisposable
    {
        private int _disposed;
        public void Dispose()
        {
            // Interlocked.Exchange makes a repeated Dispose a no-op, so the depth is lowered only
            // once per scope.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Depth.Value--;
        }
    }
}
