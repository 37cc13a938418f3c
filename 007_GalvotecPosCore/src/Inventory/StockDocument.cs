/*
 * Keeps a stock document header and its lines, checking each line as it is added and recomputing
 * net, VAT and gross totals from the line list. AddLine converts the entered quantity into the
 * item's stock unit through StockItem.ToStockQuantity and, when a price is given, derives line
 * net, VAT and unit cost from it. Count documents add and remove lines through SetCount and
 * RemoveCountLine instead. Internal calls move the document out of Pending: MarkPosted takes a
 * cost total computed by the caller, MarkReversed flags the original, and MarkAsReversalOf with
 * AddReversalLine fill a new document that mirrors it with negated amounts. StockDocumentLine
 * stores the entered quantity and unit for display next to the converted Quantity.
 */
using System.Globalization;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Inventory;

/// <summary>
/// Stok belgesi başlığı (ALM/ACL/TRF/SYM/FIR/IAD). Satırlar <see cref="StockDocumentLine"/>;
/// bekleyen ALM için toplamlar: NetTotal KDV matrahı (indirimsiz),
/// VatTotal, GrossTotal = Net+Vat — indirimsiz brüt = faturanın "Genel"i; iskonto ayrı gider.
/// </summary>
public sealed class StockDocument : Entity
{
    /// <summary>
    /// Lines are kept in insertion order, and each new line's LineNo is taken from the list's count
    /// at the moment it is added.
    /// </summary>
    private readonly List<StockDocumentLine> _lines = [];

    private StockDocument()
    {
        CreatedByName = string.Empty;
    }

    /// <summary>
    /// The type and warehouse are validated before the permission check, so bad input fails before
    /// authorization is looked at. Count documents need StockCount and every other type needs
    /// StockManage. A new document always starts Pending, with its creation stamp taken from ctx.
    /// </summary>
    public StockDocument(
        StockDocumentType type,
        int no,
        DateOnly businessDate,
        Guid warehouseId,
        OpContext ctx)
    {
        // Enum.IsDefined rejects integers cast to the enum that match no named member.
        if (!Enum.IsDefined(type))
            throw new DomainException("validation_failed");
        if (warehouseId == Guid.Empty)
            throw new DomainException("stock_warehouse_invalid");

        ctx.Require(type == StockDocumentType.Count ? Permission.StockCount : Permission.StockManage);

        Type = type;
        No = no;
        Status = StockDocumentStatus.Pending;
        BusinessDate = businessDate;
        WarehouseId = warehouseId;
        CreatedAt = ctx.Now;
        CreatedByUserId = ctx.UserId;
        CreatedByName = ctx.UserName;
    }

    public StockDocumentType Type { get; private set; }
    public int No { get; private set; }
    public StockDocumentStatus Status { get; private set; }
    public DateOnly BusinessDate { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public Guid CreatedByUserId { get; private set; }
    public string CreatedByName { get; private set; }

    public Guid WarehouseId { get; private set; }
    public Guid? TargetWarehouseId { get; private set; }
    public Guid? SupplierId { get; private set; }
    public string? SupplierName { get; private set; }
    public string? InvoiceNo { get; private set; }
    public DateOnly? InvoiceDate { get; private set; }
    public string? CounterpartyBranchCode { get; private set; }
    public string? ExternalReference { get; private set; }
    public WasteReason? WasteReason { get; private set; }
    public string? Note { get; private set; }

    public Guid? ApprovedByUserId { get; private set; }
    public string? ApprovedByName { get; private set; }
    public DateTimeOffset? ApprovedAt { get; private set; }
    public Guid? ReversalOfId { get; private set; }
    public Guid? ReversedById { get; private set; }
    public DateTimeOffset? ReversedAt { get; private set; }
    public string? ReverseReason { get; private set; }

    /// <summary>
    /// NetTotal and VatTotal are sums over the lines and GrossTotal is their sum. CostTotal is
    /// written only by MarkPosted and SetCostTotal.
    /// </summary>
    public decimal NetTotal { get; private set; }
    public decimal VatTotal { get; private set; }
    public decimal GrossTotal { get; private set; }
    public decimal CostTotal { get; private set; }

    public IReadOnlyList<StockDocumentLine> Lines => _lines;

    public bool IsPending => Status == StockDocumentStatus.Pending;

    /// <summary>
    /// This replaces No without any status or range check.
    /// </summary>
    public void AssignNo(int no) => No = no;

    /// <summary>
    /// Every field is overwritten, so passing null clears it. The texts go through OptionalText
    /// with limits of 120 and 40.
    /// </summary>
    public void SetSupplier(Guid? supplierId, string? supplierName, string? invoiceNo, DateOnly? invoiceDate)
    {
        SupplierId = supplierId;
        SupplierName = OptionalText(supplierName, 120);
        InvoiceNo = OptionalText(invoiceNo, 40);
        InvoiceDate = invoiceDate;
    }

    /// <summary>
    /// This does not look at Type. It only rejects an empty id or a target equal to the source
    /// warehouse.
    /// </summary>
    public void SetTransferTarget(Guid targetWarehouseId)
    {
        if (targetWarehouseId == Guid.Empty)
            throw new DomainException("stock_warehouse_invalid");
        if (targetWarehouseId == WarehouseId)
            throw new DomainException("stock_transfer_same_warehouse");

        TargetWarehouseId = targetWarehouseId;
    }

    public void SetBranchCounterparty(string branchCode, string? externalReference)
    {
        // The branch code is required, up to 20 characters, and the external reference is
        // optional, up to 60.
        CounterpartyBranchCode = RequireText(branchCode, "branch_code_invalid", 20);
        ExternalReference = OptionalText(externalReference, 60);
    }

    public void SetWasteReason(WasteReason reason)
    {
        if (!Enum.IsDefined(reason))
            throw new DomainException("reason_required");
        WasteReason = reason;
    }

    public void SetNote(string? note) => Note = OptionalText(note, 500);

    /// <summary>
    /// Checks run in this order: the document must be pending, then the item must be active, then
    /// quantity, price and VAT range. The unit conversion comes after these, and the required-price
    /// rule is checked last.
    /// </summary>
    public StockDocumentLine AddLine(
        StockItem item,
        decimal quantity,
        StockUnit? unit = null,
        Guid? conversionId = null,
        decimal? unitPrice = null,
        decimal? vatRate = null,
        DateOnly? expiryDate = null,
        string? lotNo = null)
    {
        if (!IsPending)
            throw new DomainException("stock_document_not_pending");
        if (!item.IsActive)
            throw new DomainException("stock_item_inactive", item.Name);
        // Non-count documents need a positive quantity. Count documents allow zero for an item
        // that was not found, and the next check still rejects negatives for them.
        if (quantity <= 0 && Type != StockDocumentType.Count)
            throw new DomainException("quantity_invalid");
        if (quantity < 0)
            throw new DomainException("quantity_invalid");
        if (unitPrice is < 0)
            throw new DomainException("price_invalid");
        if (vatRate is < 0 or > 100)
            throw new DomainException("tax_rate_invalid");

        // The factor is the number of stock units in one entered unit. For example, a conversion
        // with Factor 12 gives 12. Converting 1 instead of the quantity lets the same factor turn
        // the unit price into a per-stock-unit cost further down.
        var factor = item.ToStockQuantity(1, unit, conversionId);
        var stockQty = StockMath.Qty(quantity * factor);
        // This is checked again after StockMath.Qty because rounding can turn a tiny positive
        // quantity into zero.
        if (stockQty <= 0 && Type != StockDocumentType.Count)
            throw new DomainException("quantity_invalid");

        // Purchases, supplier returns and incoming branch transfers must carry a price, while
        // other types may leave the line unpriced.
        if ((Type is StockDocumentType.Purchase or StockDocumentType.SupplierReturn
            or StockDocumentType.BranchTransferIn)
            && unitPrice is null)
            throw new DomainException("price_invalid");

        // An expiry date is stored only when the item tracks expiry and is otherwise dropped
        // without an error.
        var line = new StockDocumentLine(
            Id, _lines.Count + 1, item, quantity, unit, conversionId, stockQty)
        {
            ExpiryDate = item.TracksExpiry ? expiryDate : null,
            LotNo = OptionalText(lotNo, 40)
        };
        if (unitPrice is not null)
        {
            // The price is rounded to 4 decimals, with midpoints away from zero. A missing VAT
            // rate becomes 0.
            line.UnitPrice = Math.Round(unitPrice.Value, 4, MidpointRounding.AwayFromZero);
            line.VatRate = vatRate ?? 0m;
            // Amounts use the entered quantity because the price is per entered unit. For example,
            // 2 boxes at 30 with Factor 12 give NetAmount 60 and UnitCost 30 / 12 = 2.5 per stock
            // unit.
            line.NetAmount = MoneyMath.Round(quantity * line.UnitPrice.Value);
            line.VatAmount = MoneyMath.Percent(line.NetAmount, line.VatRate.Value);
            line.UnitCost = StockMath.Cost(line.UnitPrice.Value / factor);
        }

        _lines.Add(line);
        // The totals are summed again over all lines. Unpriced lines keep zero amounts and add
        // nothing.
        NetTotal = _lines.Sum(l => l.NetAmount);
        VatTotal = _lines.Sum(l => l.VatAmount);
        GrossTotal = NetTotal + VatTotal;
        return line;
    }

    /// <summary>
    /// This skips every AddLine check and leaves the totals alone. MarkAsReversalOf sets the totals
    /// from the original.
    /// </summary>
    internal void AddReversalLine(StockDocumentLine source)
    {
        _lines.Add(new StockDocumentLine(Id, _lines.Count + 1, source));
    }

    /// <summary>
    /// Fiziksel sayım satırı ekler/günceller; aynı kart için her zaman son değer kazanır.
    /// </summary>
    public StockDocumentLine SetCount(
        StockItem item,
        decimal countedQuantity,
        decimal systemQuantity,
        StockUnit? unit,
        Guid? conversionId,
        OpContext ctx)
    {
        // Count lines are keyed by stock item. A repeated call overwrites the quantities and unit
        // of the existing line but keeps the SystemQuantity recorded by the first call.
        ctx.Require(Permission.StockCount);
        if (Type != StockDocumentType.Count || !IsPending)
            throw new DomainException("stock_document_not_pending");
        if (countedQuantity < 0)
            throw new DomainException("quantity_invalid");

        // The counted value is converted to the stock unit and rounded once. The result is stored
        // as both Quantity and CountedQuantity.
        var countedInStock = StockMath.Qty(item.ToStockQuantity(countedQuantity, unit, conversionId));
        var existing = _lines.FirstOrDefault(l => l.StockItemId == item.Id);
        if (existing is not null)
        {
            // Giriş birimi de güncellenir, satır son girilen birimi gösterir.
            existing.EnteredQuantity = countedQuantity;
            existing.EnteredUnit = unit;
            existing.ConversionId = conversionId;
            existing.Quantity = countedInStock;
            existing.CountedQuantity = countedInStock;
            return existing;
        }

        // New count lines go through AddLine with no price, so their amounts stay zero. For
        // example, 3 boxes with Factor 12 counted against a system quantity of 40 gives 36 and a
        // Difference of -4.
        var line = AddLine(item, countedQuantity, unit, conversionId);
        line.CountedQuantity = countedInStock;
        line.SystemQuantity = StockMath.Qty(systemQuantity);
        return line;
    }

    /// <summary>
    /// Sayımdan satır çıkarma — sadece bekleyen sayım belgesinden.
    /// </summary>
    public void RemoveCountLine(Guid stockItemId, OpContext ctx)
    {
        ctx.Require(Permission.StockCount);
        if (Type != StockDocumentType.Count || !IsPending)
            throw new DomainException("stock_document_not_pending");
        // This removes every line for the item and does nothing if there is none. The totals are
        // not recalculated here; lines added through SetCount carry no price, so their amounts are
        // zero.
        _lines.RemoveAll(l => l.StockItemId == stockItemId);
    }

    /// <summary>Belgeyi işlenmiş yapar; maliyet toplamı çağıran tarafından hesaplanır.</summary>
    internal void MarkPosted(OpContext ctx, decimal costTotal)
    {
        // Only count documents record an approver. The name falls back to the acting user's name
        // when ctx has no separate approver.
        if (Type == StockDocumentType.Count)
        {
            ApprovedByUserId = ctx.EffectiveApproverId;
            ApprovedByName = ctx.Approver?.UserName ?? ctx.UserName;
            ApprovedAt = ctx.Now;
        }

        // There is no status check here, and the caller's cost total is rounded through
        // StockMath.Value.
        Status = StockDocumentStatus.Posted;
        CostTotal = StockMath.Value(costTotal);
    }

    /// <summary>
    /// This overwrites the cost total without touching Status.
    /// </summary>
    internal void SetCostTotal(decimal costTotal)
        => CostTotal = StockMath.Value(costTotal);

    /// <summary>Onaylanmamış sayımı iptal eder.</summary>
    public void CancelCount(string? reason, OpContext ctx)
    {
        // Cancelling needs StockApproveCount rather than StockCount. A blank reason keeps the
        // existing Note, and any other reason replaces it.
        ctx.Require(Permission.StockApproveCount);
        if (Type != StockDocumentType.Count || !IsPending)
            throw new DomainException("stock_document_not_pending");
        Status = StockDocumentStatus.Cancelled;
        Note = OptionalText(string.IsNullOrWhiteSpace(reason) ? Note : reason, 500);
    }

    /// <summary>
    /// This is called on the original document. It records the reversing document's id without
    /// checking the current status.
    /// </summary>
    internal void MarkReversed(Guid reversalId, string? reason, DateTimeOffset at)
    {
        Status = StockDocumentStatus.Reversed;
        ReversedById = reversalId;
        ReversedAt = at;
        ReverseReason = reason;
    }

    /// <summary>
    /// Type and WarehouseId come from the new document's constructor, and only the counterparty
    /// fields are copied here. The header totals are negated to match the negated line amounts from
    /// AddReversalLine.
    /// </summary>
    internal void MarkAsReversalOf(StockDocument original)
    {
        ReversalOfId = original.Id;
        TargetWarehouseId = original.TargetWarehouseId;
        SupplierId = original.SupplierId;
        SupplierName = original.SupplierName;
        InvoiceNo = original.InvoiceNo;
        InvoiceDate = original.InvoiceDate;
        CounterpartyBranchCode = original.CounterpartyBranchCode;
        ExternalReference = original.ExternalReference;
        WasteReason = original.WasteReason;
        NetTotal = -original.NetTotal;
        VatTotal = -original.VatTotal;
        GrossTotal = -original.GrossTotal;
    }

    /// <summary>
    /// The code is the prefix plus No padded to six digits using invariant digits. For example,
    /// Purchase No 42 gives "ALM-000042", and numbers above 999999 print in full.
    /// </summary>
    public string Code => Prefix(Type) + "-" + No.ToString("000000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any type without its own case falls back to "STK".
    /// </summary>
    public static string Prefix(StockDocumentType type) => type switch
    {
        StockDocumentType.Purchase => "ALM",
        StockDocumentType.Opening => "ACL",
        StockDocumentType.Transfer => "TRF",
        StockDocumentType.Count => "SYM",
        StockDocumentType.Waste => "FIR",
        StockDocumentType.SupplierReturn => "IAD",
        StockDocumentType.BranchTransferOut => "SBC",
        StockDocumentType.BranchTransferIn => "SBG",
        _ => "STK"
    };
}

/// <summary>
/// Belge satırı: giriş miktarı ve seçilen birim/çevrim KORUNUR (görüntüleme) — defterdeki miktar
/// stok birimine çevrilmiş halidir (<c>ToStockQuantity</c>). KDV satır üzerindeki alanlardır.
/// </summary>
public sealed class StockDocumentLine : Entity
{
    private StockDocumentLine()
    {
        StockItemName = string.Empty;
        UnitLabel = string.Empty;
    }

    /// <summary>
    /// UnitLabel is the conversion's name when a conversion id is given. Otherwise it is the symbol
    /// of the entered unit, or of the item's unit when none was entered. AddLine has already
    /// validated the conversion id through ToStockQuantity before First runs.
    /// </summary>
    internal StockDocumentLine(
        Guid documentId,
        int lineNo,
        StockItem item,
        decimal enteredQuantity,
        StockUnit? unit,
        Guid? conversionId,
        decimal quantity)
    {
        DocumentId = documentId;
        LineNo = lineNo;
        StockItemId = item.Id;
        StockItemName = item.Name;
        EnteredQuantity = enteredQuantity;
        EnteredUnit = unit;
        ConversionId = conversionId;
        UnitLabel = conversionId.HasValue
            ? item.Conversions.First(c => c.Id == conversionId).Name
            : StockMath.Symbol(unit ?? item.Unit);
        Quantity = quantity;
    }

    /// <summary>Ters kayıt satırı — snapshot alanları aynı, tutarların işareti ters.</summary>
    internal StockDocumentLine(Guid documentId, int lineNo, StockDocumentLine source)
    {
        // Quantity, UnitCost and the count quantities are copied with their signs unchanged. Only
        // NetAmount and VatAmount are negated.
        DocumentId = documentId;
        LineNo = lineNo;
        StockItemId = source.StockItemId;
        StockItemName = source.StockItemName;
        EnteredQuantity = source.EnteredQuantity;
        EnteredUnit = source.EnteredUnit;
        ConversionId = source.ConversionId;
        UnitLabel = source.UnitLabel;
        Quantity = source.Quantity;
        UnitPrice = source.UnitPrice;
        VatRate = source.VatRate;
        NetAmount = -source.NetAmount;
        VatAmount = -source.VatAmount;
        UnitCost = source.UnitCost;
        ExpiryDate = source.ExpiryDate;
        LotNo = source.LotNo;
        SystemQuantity = source.SystemQuantity;
        CountedQuantity = source.CountedQuantity;
    }

    public Guid DocumentId { get; private set; }
    public int LineNo { get; private set; }
    public Guid StockItemId { get; private set; }
    public string StockItemName { get; private set; }
    public decimal EnteredQuantity { get; internal set; }
    public StockUnit? EnteredUnit { get; internal set; }
    public Guid? ConversionId { get; internal set; }
    public string UnitLabel { get; private set; }
    public decimal Quantity { get; internal set; }
    public decimal? UnitPrice { get; internal set; }
    public decimal? VatRate { get; internal set; }
    public decimal NetAmount { get; internal set; }
    public decimal VatAmount { get; internal set; }
    public decimal UnitCost { get; internal set; }
    public DateOnly? ExpiryDate { get; internal set; }
    public string? LotNo { get; internal set; }
    public decimal? SystemQuantity { get; internal set; }
    public decimal? CountedQuantity { get; internal set; }

    /// <summary>
    /// A missing quantity counts as zero, so a line with neither value yields 0. For example,
    /// counted 36 against a system quantity of 40 gives -4.
    /// </summary>
    public decimal Difference => (CountedQuantity ?? 0) - (SystemQuantity ?? 0);
}
