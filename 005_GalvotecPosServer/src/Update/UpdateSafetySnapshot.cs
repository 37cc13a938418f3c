/*
 * Turns counts measured before an update into readable blocker messages, where an empty list means
 * nothing blocks. Blockers and StartupBlockers each read the same fields on their own, and neither
 * reads DayClosed or ActivityMarker.
 */
namespace Galvotec.Pos.Server.Update;

/// <summary>
/// Update öncesi ölçülen güvenlik anlık görüntüsü: açık siparişler, çalışan ödeme/POS işleri, aktif delivery siparişleri ve son operasyon zamanı.
/// </summary>
public sealed record UpdateSafetySnapshot(
    int OpenOrders,
    int RunningFiscalJobs,
    int ActiveDeliveryOrders,
    bool DayClosed,
    string ActivityMarker = "",
    DateTimeOffset? LastActivityAt = null,
    string? OldestOpenOrder = null
)
{
    /// <summary>
    /// Each count above zero adds one message. The open-order message appends OldestOpenOrder in
    /// parentheses when it is non-empty, with the "en eski açık: " prefix only when more than one
    /// order is open.
    /// </summary>
    public IReadOnlyList<string> Blockers => (OpenOrders > 0 ? [$"{OpenOrders} açık sipariş" + (OldestOpenOrder is { Length: > 0 } oldest ? " (" + (OpenOrders > 1 ? "en eski açık: " : "") + oldest + ")" : "")] : Array.Empty<string>())
        .Concat(RunningFiscalJobs > 0 ? [$"{RunningFiscalJobs} çalışan ödeme/POS/Z-raporu işi"] : Array.Empty<string>())
        .Concat(ActiveDeliveryOrders > 0 ? [$"{ActiveDeliveryOrders} aktif delivery siparişi"] : Array.Empty<string>())
        .ToArray();

    /// <summary>
    /// Open orders don't block here, but recent activity does. With quietMinutes=10 and
    /// LastActivityAt four minutes before localNow, the quiet-window message is added. A null
    /// LastActivityAt, or a gap of exactly ten minutes (the comparison is strict), adds nothing.
    /// </summary>
    public IReadOnlyList<string> StartupBlockers(DateTimeOffset localNow, int quietMinutes)
    {
        return (RunningFiscalJobs > 0 ? [$"{RunningFiscalJobs} çalışan ödeme/POS/Z-raporu işi"] : Array.Empty<string>())
            .Concat(ActiveDeliveryOrders > 0 ? [$"{ActiveDeliveryOrders} aktif delivery siparişi"] : Array.Empty<string>())
            .Concat(LastActivityAt is { } last && localNow - last < TimeSpan.FromMinutes(quietMinutes) ? [$"Son operasyon {quietMinutes} dk'dan yeni; sakin pencere daha beklenmeli"] : Array.Empty<string>())
            .ToArray();
    }
}
