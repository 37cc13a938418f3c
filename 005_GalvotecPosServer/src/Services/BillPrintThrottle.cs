using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Holds back repeated bill prints of one order: a manual print waits out a short interval after
/// the last one (an approved reprint does not), and an automatic print runs only when the bill
/// changed since it was last printed.
/// </summary>
public sealed class BillPrintThrottle
{
    public static readonly TimeSpan ManualInterval = TimeSpan.FromSeconds(10);

    private readonly ConcurrentDictionary<Guid, (DateTimeOffset At, string Fingerprint)> last = new();

    /// <summary>Seconds left before the bill may print again; 0 when it may print now.</summary>
    public int TryAcquire(Guid orderId, DateTimeOffset now, bool reprintApproved)
    {
        if (reprintApproved || !last.TryGetValue(orderId, out var printed))
            return 0;
        var left = printed.At + ManualInterval - now;
        return left > TimeSpan.Zero ? (int)Math.Ceiling(left.TotalSeconds) : 0;
    }

    /// <summary>True, and recorded as printed, when the bill with this fingerprint has not been printed yet.</summary>
    public bool TryAcquireAuto(Guid orderId, string fingerprint, DateTimeOffset now)
    {
        if (last.TryGetValue(orderId, out var printed) && printed.Fingerprint == fingerprint)
            return false;
        last[orderId] = (now, fingerprint);
        return true;
    }

    public void Mark(Guid orderId, DateTimeOffset now, string fingerprint, bool auto)
        => last[orderId] = (now, fingerprint);

    /// <summary>What the printed bill shows: lines, quantities, amounts and payments.</summary>
    public static string Fingerprint(OrderDto order)
    {
        var text = new StringBuilder()
            .Append(order.TotalAmount).Append('|').Append(order.PaidAmount).Append('|').Append(order.Balance);
        foreach (var line in order.Lines)
            text.Append('|').Append(line.Id).Append(':').Append(line.Quantity).Append(':').Append(line.Status);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}
