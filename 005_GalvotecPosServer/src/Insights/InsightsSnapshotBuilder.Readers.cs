using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Printing.Queue;

namespace Galvotec.Pos.Server.Insights;

/// <summary>
/// The small readers the other pieces call: staff line, stuck print job, expiring lots and the
/// audit-log names of a kitchen status change.
/// </summary>
public sealed partial class InsightsSnapshotBuilder
{
    /// <summary>Audit operations the snapshot reads (the operation names OrderService records).</summary>
    private static class PosEventOps
    {
        public const string KitchenReady = "kitchen.line-status";
    }

    /// <summary>Audit entity types: the CLR name of the audited entity.</summary>
    private static class PosEventEntities
    {
        public const string Order = nameof(Galvotec.Pos.Core.Orders.Order);
    }

    /// <summary>
    /// One staff row: name and role of the active user (else the name the report holds), the
    /// person's sales from the report, and a staff key hashed with the branch key.
    /// </summary>
    private static InsightsStaffLine LineFor(
        Guid id,
        List<User> users,
        HashSet<Guid> onShift,
        Dictionary<Guid, UserSalesLineDto> sales,
        string branchKey)
    {
        var user = users.FirstOrDefault(u => u.Id == id);
        sales.TryGetValue(id, out var sale);
        return new InsightsStaffLine
        {
            StaffKey = HashStaffId(branchKey, id),
            DisplayName = user?.Name ?? sale?.UserName ?? string.Empty,
            RoleName = user?.Role?.Name ?? string.Empty,
            OnShift = onShift.Contains(id),
            OrderCount = sale?.OrderCount ?? 0,
            NetSales = sale?.Amount ?? 0m,
            GuestCount = sale?.GuestCount ?? 0,
        };
    }

    /// <summary>
    /// A pending job is stuck once it has been tried at least once and is older than two minutes
    /// (the rule the health report uses).
    /// </summary>
    private static bool IsStuckJob(PrintJob job, DateTimeOffset now) =>
        job.Status == PrintJobStatus.Pending && job.Attempts > 0 && now - job.CreatedAt > TimeSpan.FromMinutes(2);

    /// <summary>Lots already past or due within the expiry window, soonest first.</summary>
    private async Task<List<InsightsExpiringItem>?> ReadExpiringItemsAsync(CancellationToken ct)
    {
        var alerts = await _inventory.AlertsAsync(InsightsExtras.ExpiryWindowDays, ct);
        return alerts.Expiring
            .OrderBy(l => l.ExpiryDate)
            .Select(l => new InsightsExpiringItem(l.StockItemName, l.RemainingQuantity, l.Unit, l.ExpiryDate))
            .ToList();
    }
}
