namespace Galvotec.Pos.Contracts.Realtime;

/// <summary>
/// Menü/ürün veritabanında bir değişiklik oldu.
/// </summary>
public sealed record MenuChangedEvent(string Version, DateTimeOffset At);
