/*
 * Keeps a purchase request for one warehouse: a header plus lines, with net and VAT totals
 * recomputed from the lines after each line change. Its status moves Open, then Sent, then
 * Received; Revert steps back one stage, and Posted or Cancelled end the request. The constructor
 * and every status change check StockManage through the OpContext and take their timestamps from
 * ctx.Now. Each line stores the quantity in the unit the user chose and that amount converted to
 * stock units.
 */
using System.Globalization;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Inventory.Forecast;

/// <summary>
/// Mal alım talebi.
/// </summary>
public sealed class PurchaseDraft : Entity
{
    public const string Prefix = "TSL";
    public const string SlipPrefix = "SIP";

    private readonly List<PurchaseDraftLine> _lines = new();

    /// <summary>
    /// Sets CreatedByName to a non-null value for instances built without the public constructor.
    /// </summary>
    private PurchaseDraft()
    {
        CreatedByName = string.Empty;
    }

    /// <summary>
    /// The permission is checked before the warehouse, so a caller without StockManage fails first,
    /// even with an empty warehouse id.
    /// </summary>
    public PurchaseDraft(int no, DateOnly businessDate, Guid warehouseId, OpContext ctx)
    {
        ctx.Require(Permission.StockManage);
        if (warehouseId == Guid.Empty)
            throw new DomainException(ErrorCodes.StockWarehouseInvalid);
        No = no;
        Status = PurchaseDraftStatus.Open;
        BusinessDate = businessDate;
        WarehouseId = warehouseId;
        CreatedAt = ctx.Now;
        CreatedByUserId = ctx.UserId;
        CreatedByName = ctx.UserName;
    }

    public int No { get; private set; }
    public PurchaseDraftStatus Status { get; private set; }
    public DateOnly BusinessDate { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public Guid CreatedByUserId { get; private set; }
    public string CreatedByName { get; private set; }
    public Guid WarehouseId { get; private set; }
    public Guid? SupplierId { get; private set; }
    public string? SupplierName { get; private set; }
    public string? Note { get; private set; }
    public DateOnly? ExpectedDate { get; private set; }
    public Guid? PostedDocumentId { get; private set; }
    public string? PostedDocumentCode { get; private set; }
    public DateTimeOffset? PostedAt { get; private set; }
    public DateTimeOffset? SentAt { get; private set; }
    public DateTimeOffset? ReceivedAt { get; private set; }
    public DateTimeOffset? CancelledAt { get; private set; }
    public string? CancelReason { get; private set; }
    public decimal NetTotal { get; private set; }
    public decimal VatTotal { get; private set; }
    public IReadOnlyList<PurchaseDraftLine> Lines => _lines;
    public bool IsOpen => Status == PurchaseDraftStatus.Open;
    public bool IsActive => IsActiveStatus(Status);
    /// <summary>
    /// Open, Sent and Received count as active; Posted and Cancelled fall outside this set. The
    /// method is static, so a status can be tested without an instance.
    /// </summary>
    public static bool IsActiveStatus(PurchaseDraftStatus status)
        => status is PurchaseDraftStatus.Open or PurchaseDraftStatus.Sent or PurchaseDraftStatus.Received;
    /// <summary>
    /// Both codes share No padded to six digits with invariant culture, so No 42 gives "TSL-000042"
    /// and "SIP-000042".
    /// </summary>
    public string Code => $"{Prefix}-{No.ToString("000000", CultureInfo.InvariantCulture)}";
    public string SlipNo => $"{SlipPrefix}-{No.ToString("000000", CultureInfo.InvariantCulture)}";

    public void AssignNo(int no) => No = no;

    /// <summary>
    /// Overwrites every header field at once, so a null supplier, note or expected date clears the
    /// stored value. The texts pass through OptionalText with limits of 120 and 500.
    /// </summary>
    public void SetHeader(Guid warehouseId, Guid? supplierId, string? supplierName, string? note, DateOnly? expectedDate)
    {
        EnsureEditable();
        if (warehouseId == Guid.Empty)
            throw new DomainException(ErrorCodes.StockWarehouseInvalid);
        WarehouseId = warehouseId;
        SupplierId = supplierId;
        SupplierName = OptionalText(supplierName, 120);
        Note = OptionalText(note, 500);
        ExpectedDate = expectedDate;
    }

    /// <summary>
    /// Recalculate runs after the clear so the totals follow the now-empty list. Because new line
    /// numbers come from the list count, numbering restarts at 1.
    /// </summary>
    public void ClearLines()
    {
        EnsureEditable();
        _lines.Clear();
        Recalculate();
    }

    public PurchaseDraftLine AddLine(
        StockItem item,
        decimal quantity,
        StockUnit? unit,
        Guid? conversionId,
        decimal? unitPrice,
        decimal? vatRate,
        decimal? suggestedStockQuantity = null,
        string? reason = null)
    {
        EnsureEditable();
        if (!item.IsActive)
            throw new DomainException(ErrorCodes.StockItemInactive, item.Name);
        if (quantity <= 0)
            throw new DomainException("quantity_invalid");
        // A null price or rate passes these checks, and the rate range 0 to 100 is inclusive.
        if (unitPrice is < 0)
            throw new DomainException("price_invalid");
        if (vatRate is < 0 or > 100)
            throw new DomainException("tax_rate_invalid");

        // Converts one chosen unit to stock units and scales the result. If a box converts to 12
        // stock units, quantity 3 gives 36. The check after rounding rejects quantities that round
        // to zero.
        var stockQty = item.ToStockQuantity(1m, unit, conversionId);
        var total = StockMath.Qty(quantity * stockQty);
        if (total <= 0)
            throw new DomainException("quantity_invalid");

        // The label is the conversion's name when a conversion id is given; First throws if the
        // item has no conversion with that id. Otherwise it is the symbol of the given unit, or of
        // the item's own unit.
        var unitLabel = conversionId is { } cid
            ? item.Conversions.First(c => c.Id == cid).Name
            : StockMath.Symbol(unit ?? item.Unit);
        // The unit price is kept to four decimals, rounding away from zero, so 1.23455 becomes
        // 1.2346.
        var line = new PurchaseDraftLine(
            Id, _lines.Count + 1, item, quantity, unit, conversionId,
            unitLabel, total,
            unitPrice is { } p ? Math.Round(p, 4, MidpointRounding.AwayFromZero) : null,
            vatRate,
            suggestedStockQuantity is { } suggested ? StockMath.Qty(suggested) : null,
            OptionalText(reason, 300));
        _lines.Add(line);
        Recalculate();
        return line;
    }

    /// <summary>
    /// Sending needs an Open draft with at least one line.
    /// </summary>
    public void MarkSent(OpContext ctx)
    {
        ctx.Require(Permission.StockManage);
        EnsureOpen();
        if (_lines.Count == 0)
            throw new DomainException(ErrorCodes.StockDocumentLinesRequired);
        Status = PurchaseDraftStatus.Sent;
        SentAt = ctx.Now;
    }

    /// <summary>
    /// A draft can be received only after it has been sent.
    /// </summary>
    public void MarkReceived(OpContext ctx)
    {
        ctx.Require(Permission.StockManage);
        if (Status != PurchaseDraftStatus.Sent)
            throw new DomainException(ErrorCodes.StockDocumentNotPending);
        Status = PurchaseDraftStatus.Received;
        ReceivedAt = ctx.Now;
    }

    /// <summary>
    /// Moves back exactly one stage and clears that stage's timestamp. Open, Posted and Cancelled
    /// drafts throw.
    /// </summary>
    public void Revert(OpContext ctx)
    {
        ctx.Require(Permission.StockManage);
        switch (Status)
        {
            case PurchaseDraftStatus.Sent:
                Status = PurchaseDraftStatus.Open;
                SentAt = null;
                break;
            case PurchaseDraftStatus.Received:
                Status = PurchaseDraftStatus.Sent;
                ReceivedAt = null;
                break;
            default:
                throw new DomainException(ErrorCodes.StockDocumentNotPending);
        }
    }

    /// <summary>
    /// Posting is allowed from Open, Sent or Received, as long as the draft has lines. It records
    /// the resulting stock document's id and code.
    /// </summary>
    public void MarkPosted(Guid documentId, string documentCode, OpContext ctx)
    {
        ctx.Require(Permission.StockManage);
        EnsureActive();
        if (_lines.Count == 0)
            throw new DomainException(ErrorCodes.StockDocumentLinesRequired);
        Status = PurchaseDraftStatus.Posted;
        PostedDocumentId = documentId;
        PostedDocumentCode = documentCode;
        PostedAt = ctx.Now;
    }

    /// <summary>
    /// Cancelling works from any active status and needs no lines. The reason is limited to 200
    /// characters.
    /// </summary>
    public void Cancel(string? reason, OpContext ctx)
    {
        ctx.Require(Permission.StockManage);
        EnsureActive();
        Status = PurchaseDraftStatus.Cancelled;
        CancelledAt = ctx.Now;
        CancelReason = OptionalText(reason, 200);
    }

    private void EnsureOpen()
    {
        if (!IsOpen)
            throw new DomainException(ErrorCodes.StockDocumentNotPending);
    }

    private void EnsureActive()
    {
        if (!IsActive)
            throw new DomainException(ErrorCodes.StockDocumentNotPending);
    }

    /// <summary>
    /// Edits are allowed in Open and Received but not in Sent, so a sent draft must be reverted to
    /// Open before its header or lines can change.
    /// </summary>
    private void EnsureEditable()
    {
        if (Status is not (PurchaseDraftStatus.Open or PurchaseDraftStatus.Received))
            throw new DomainException(ErrorCodes.StockDocumentNotPending);
    }

    /// <summary>
    /// Totals sum the amounts each line has already rounded, then round the sum again.
    /// </summary>
    private void Recalculate()
    {
        NetTotal = MoneyMath.Round(_lines.Sum(l => l.NetAmount));
        VatTotal = MoneyMath.Round(_lines.Sum(l => l.VatAmount));
    }
}

/// <summary>
/// Built only through the internal constructor called by AddLine, so its amounts are fixed when the
/// line is created.
/// </summary>
public sealed class PurchaseDraftLine : Entity
{
    private PurchaseDraftLine()
    {
        StockItemName = string.Empty;
        UnitLabel = string.Empty;
    }

    internal PurchaseDraftLine(
        Guid draftId,
        int lineNo,
        StockItem item,
        decimal quantity,
        StockUnit? unit,
        Guid? conversionId,
        string unitLabel,
        decimal stockQuantity,
        decimal? unitPrice,
        decimal? vatRate,
        decimal? suggestedStockQuantity,
        string? reason)
    {
        DraftId = draftId;
        LineNo = lineNo;
        StockItemId = item.Id;
        StockItemName = item.Name;
        Quantity = quantity;
        Unit = unit;
        ConversionId = conversionId;
        UnitLabel = unitLabel;
        StockQuantity = stockQuantity;
        UnitPrice = unitPrice;
        VatRate = vatRate;
        // Net uses the entered Quantity rather than StockQuantity, so the price applies to the
        // chosen unit. A missing price gives zero net, and a missing rate gives zero VAT.
        NetAmount = unitPrice is { } p ? MoneyMath.Round(quantity * p) : 0m;
        VatAmount = vatRate is { } r ? MoneyMath.Percent(NetAmount, r) : 0m;
        SuggestedStockQuantity = suggestedStockQuantity;
        Reason = reason;
    }

    public Guid DraftId { get; private set; }
    public int LineNo { get; private set; }
    public Guid StockItemId { get; private set; }
    public string StockItemName { get; private set; }
    public decimal Quantity { get; private set; }
    public StockUnit? Unit { get; private set; }
    public Guid? ConversionId { get; private set; }
    public string UnitLabel { get; private set; }
    public decimal StockQuantity { get; private set; }
    public decimal? UnitPrice { get; private set; }
    public decimal? VatRate { get; private set; }
    public decimal NetAmount { get; private set; }
    public decimal VatAmount { get; private set; }
    public decimal? SuggestedStockQuantity { get; private set; }
    public string? Reason { get; private set; }
}
