/*
 * Records one reconciliation pass. The run is created at start with its trigger, business date,
 * optional since time and runner name. Callers add mismatch items through AddIssue, then call
 * Complete to store the counts, message and completion time. Items can only be created through
 * AddIssue, since their constructor is internal. Each item gets the run's Id and a snapshot of the
 * order, which the document overload replaces with per-document values. An item can be resolved
 * once, with a note and an optional cancellation id. IssueCount is read from the item list at
 * Complete, so all issues should be added before that call.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Orders;

// ÖKC uzlaşma koşumu: yalnız uyuşmazlıklar "sorun" olarak saklanır.
// Değişmez koşum kaydı — durum alanı yok.
public sealed class FiscalReconciliationRun : Entity
{
    /// <summary>
    /// The only store of issues. Items exposes it read-only, and Complete counts it.
    /// </summary>
    private readonly List<FiscalReconciliationItem> _items = [];

    private FiscalReconciliationRun()
    {
        RunByName = string.Empty;
    }

    public FiscalReconciliationRun(
        FiscalReconciliationTrigger trigger, DateOnly businessDate, DateTimeOffset? since,
        Guid runByUserId, string runByName, DateTimeOffset startedAt)
    {
        Trigger = trigger;
        BusinessDate = businessDate;
        Since = since;
        RunByUserId = runByUserId;
        // A blank name becomes "Sistem". Otherwise the name is trimmed and cut to 60 characters,
        // so "  x  " is stored as "x".
        RunByName = string.IsNullOrWhiteSpace(runByName) ? "Sistem" : runByName.Trim() is { Length: > 60 } t ? t[..60] : runByName.Trim();
        StartedAt = startedAt;
    }

    public FiscalReconciliationTrigger Trigger { get; private set; }
    public DateOnly BusinessDate { get; private set; }
    public DateTimeOffset? Since { get; private set; }
    public Guid RunByUserId { get; private set; }
    public string RunByName { get; private set; }
    public DateTimeOffset StartedAt { get; private set; }
    public DateTimeOffset? CompletedAt { get; private set; }
    public int CheckedCount { get; private set; }
    public int OkCount { get; private set; }
    public int IssueCount { get; private set; }
    public string? Message { get; private set; }
    public IReadOnlyList<FiscalReconciliationItem> Items => _items;

    public FiscalReconciliationItem AddIssue(
        Order order, FiscalReconciliationClass cls, decimal? deviceTotal, string? deviceState, string? message)
    {
        var item = new FiscalReconciliationItem(Id, order, cls, deviceTotal, deviceState, message);
        _items.Add(item);
        return item;
    }

    // Mali belge bazlı uzlaşma: satış anahtarı, belge no ve belge toplamı
    // siparişten gelen değerlerin yerine yazılır.
    public FiscalReconciliationItem AddIssue(
        Order order, string saleKey, string? documentNo, decimal documentTotal,
        FiscalReconciliationClass cls, decimal? deviceTotal, string? deviceState, string? message)
    {
        var item = new FiscalReconciliationItem(Id, order, cls, deviceTotal, deviceState, message);
        // ForDocument runs after construction, so the document's sale key, number and total
        // overwrite the order-derived ones.
        item.ForDocument(saleKey, documentNo, documentTotal);
        _items.Add(item);
        return item;
    }

    public void Complete(int checkedCount, int okCount, string? message, DateTimeOffset at)
    {
        CheckedCount = checkedCount;
        OkCount = okCount;
        // Checked and ok counts come from the caller, but the issue count comes from the stored
        // items. The code does not check that these agree.
        IssueCount = _items.Count;
        // A message longer than 500 characters is cut to 500, and null stays null.
        Message = message?.Length > 500 ? message[..500] : message;
        CompletedAt = at;
    }
}

public sealed partial class FiscalReconciliationItem : Entity
{
    private FiscalReconciliationItem()
    {
        SaleKey = string.Empty;
    }

    internal FiscalReconciliationItem(
        Guid runId, Order order, FiscalReconciliationClass cls,
        decimal? deviceTotal, string? deviceState, string? message)
    {
        RunId = runId;
        OrderId = order.Id;
        OrderNo = order.OrderNo;
        TableName = order.TableName;
        // Orders without a fiscal sale key are stored with "-".
        SaleKey = order.FiscalSaleKey ?? "-";
        DocumentNo = order.FiscalReceiptNo;
        Class = cls;
        OrderTotal = order.TotalAmount;
        DeviceTotal = deviceTotal;
        // The device state goes through OptionalText with a 30-character limit, while the message
        // is cut directly at 500 characters.
        DeviceState = OptionalText(deviceState, 30);
        Message = message?.Length > 500 ? message[..500] : message;
    }

    internal void ForDocument(string saleKey, string? documentNo, decimal total)
    {
        // The sale key is cut to 40 characters, the same limit FiscalCancellation uses. The
        // document number is stored as given.
        SaleKey = saleKey.Length > 40 ? saleKey[..40] : saleKey;
        DocumentNo = documentNo;
        OrderTotal = total;
    }

    public Guid RunId { get; private set; }
    public Guid OrderId { get; private set; }
    public int OrderNo { get; private set; }
    public string TableName { get; private set; }
    public string SaleKey { get; private set; }
    public string? DocumentNo { get; private set; }
    public FiscalReconciliationClass Class { get; private set; }
    public decimal OrderTotal { get; private set; }
    public decimal? DeviceTotal { get; private set; }
    public string? DeviceState { get; private set; }
    public string? Message { get; private set; }
    public DateTimeOffset? ResolvedAt { get; private set; }
    public Guid? ResolvedByUserId { get; private set; }
    public string? ResolvedByName { get; private set; }
    public string? ResolutionNote { get; private set; }
    public Guid? CancellationId { get; private set; }

    /// <summary>
    /// Resolution state depends only on ResolvedAt, which Resolve sets last.
    /// </summary>
    public bool IsResolved => ResolvedAt is not null;

    public void Resolve(string note, Guid? cancellationId, Guid userId, string userName, DateTimeOffset at)
    {
        // A second call throws, so the first resolution is never overwritten.
        if (IsResolved)
        {
            throw new DomainException("validation_failed");
        }

        // The note is validated before any field is assigned, so a rejected note leaves the item
        // unresolved and unchanged.
        ResolutionNote = RequireText(note, "reason_required", 200);
        CancellationId = cancellationId;
        ResolvedByUserId = userId;
        // The name is cut to 60 characters without trimming.
        ResolvedByName = userName.Length > 60 ? userName[..60] : userName;
        ResolvedAt = at;
    }
}
