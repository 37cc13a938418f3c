/*
 * Applies stock documents to the ledger and undoes them. Post checks the document, then for each
 * line builds unsealed movements, updates the item's cost through StockItem and changes the
 * caller's onHand dictionary in place, and adds up the document value for MarkPosted. Reverse
 * creates a reversal document through StockDocumentFactory and replays the original movements in
 * sequence order with the opposite sign. Where needed it also undoes the receipt cost, then posts
 * the reversal and marks the original reversed. Both methods change the items and onHand the
 * caller passes in.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Inventory;

/// <summary>Stok belgesini deftere işler: her satır için hareket üretir, ortalama maliyeti
/// ve eldeki bakiyeleri günceller. Belgenin durumunu <c>Posted</c> yapar.</summary>
public static class StockPosting
{
    public static IReadOnlyList<StockMovement> Post(StockDocument doc,
        IReadOnlyDictionary<Guid, StockItem> items, IDictionary<Guid, decimal> onHand,
        OpContext ctx)
    {
        if (!doc.IsPending) throw new DomainException("stock_document_not_pending");
        // Count documents need the StockCount permission, and every other type needs StockManage.
        ctx.Require(doc.Type == StockDocumentType.Count ? Permission.StockCount : Permission.StockManage);
        if (doc.Lines.Count == 0) throw new DomainException("stock_document_lines_required");
        // A transfer without a target warehouse is refused before any line is processed.
        if (doc.Type == StockDocumentType.Transfer && doc.TargetWarehouseId is null)
            throw new DomainException("stock_warehouse_invalid");

        var reason = ReasonFor(doc);
        var movements = new List<StockMovement>();
        decimal value = 0m;
        foreach (var line in doc.Lines)
        {
            if (!items.TryGetValue(line.StockItemId, out var item))
                throw new NotFoundException("Stok kalemi", line.StockItemId);
            // Local factory function that captures the current item, line and reason, so every
            // movement from this line carries the document and line ids.
            StockMovement M(StockMovementType type, Guid warehouseId, decimal qty, decimal cost)
                => new StockMovement(type, item.Id, warehouseId, qty, cost, ctx.Now,
                        doc.BusinessDate, ctx.UserId, ctx.UserName)
                    .ForDocument(doc.Id, line.Id)
                    .WithReason(reason);

            // An item missing from onHand is treated as having 0 on hand.
            decimal onHandNow = onHand.TryGetValue(item.Id, out var oh) ? oh : 0m;
            switch (doc.Type)
            {
                case StockDocumentType.Purchase:
                case StockDocumentType.Opening:
                case StockDocumentType.BranchTransferIn:
                    // Every receipt goes into the weighted average; only purchases and branch
                    // receipts set the last purchase cost, opening stock does not.
                    item.ApplyReceipt(onHandNow, line.Quantity, line.UnitCost,
                        isPurchase: doc.Type != StockDocumentType.Opening);
                    // For example, 10 on hand plus a receipt of 5 at 4 leaves 15 on hand, one
                    // movement of +5 at 4, and adds 20 to the value.
                    onHand[item.Id] = onHandNow + line.Quantity;
                    movements.Add(M(InboundType(doc.Type), doc.WarehouseId,
                        line.Quantity, line.UnitCost));
                    value += line.Quantity * line.UnitCost;
                    break;

                // A transfer creates a pair of movements at the current average cost: a negative
                // one from the source warehouse and a positive one into the target. The value is
                // counted once, and onHand is left as it is.
                case StockDocumentType.Transfer:
                    line.UnitCost = item.AverageCost; // bilgi amaçlı: transfer ortalama maliyeti taşır
                    movements.Add(M(StockMovementType.TransferOut, doc.WarehouseId,
                        -line.Quantity, item.AverageCost));
                    movements.Add(M(StockMovementType.TransferIn, doc.TargetWarehouseId!.Value,
                        line.Quantity, item.AverageCost));
                    value += line.Quantity * item.AverageCost;
                    break;

                case StockDocumentType.Waste:
                case StockDocumentType.SupplierReturn:
                case StockDocumentType.BranchTransferOut:
                    line.UnitCost = item.AverageCost; // bilgi amaçlı: çıkış ortalama maliyeti değiştirmez
                    // Nothing stops onHand from going below zero. For example, 3 on hand with
                    // waste of 5 leaves -2.
                    onHand[item.Id] = onHandNow - line.Quantity;
                    movements.Add(M(OutboundType(doc.Type), doc.WarehouseId,
                        -line.Quantity, item.AverageCost));
                    value += line.Quantity * item.AverageCost;
                    break;

                case StockDocumentType.Count:
                    // Only a non-zero rounded difference creates a movement. The value uses its
                    // absolute size, so a difference of -1.5 at an average of 4 adds 6.
                    decimal diff = StockMath.Qty(line.Difference);
                    if (diff != 0m)
                    {
                        onHand[item.Id] = onHandNow + diff;
                        movements.Add(M(StockMovementType.CountAdjustment, doc.WarehouseId,
                            diff, item.AverageCost));
                        value += Math.Abs(diff) * item.AverageCost;
                    }
                    break;
            }
        }

        doc.MarkPosted(ctx, value);
        return movements;
    }

    /// <summary>Tersine çeviren belge + hareketler; orijinal <c>Reversed</c> yapılır.</summary>
    public static (StockDocument Reversal, IReadOnlyList<StockMovement> Movements) Reverse(
        StockDocument original, IReadOnlyList<StockMovement> originalMovements,
        int reversalNo, DateOnly businessDate,
        IReadOnlyDictionary<Guid, StockItem> items, IDictionary<Guid, decimal> onHand,
        string reason, OpContext ctx)
    {
        // The original must be Posted and must not itself be a reversal. An already reversed
        // original gets its own error code.
        ctx.Require(Permission.StockManage);
        if (original.Status == StockDocumentStatus.Reversed)
            throw new DomainException("stock_document_already_reversed");
        if (original.Status != StockDocumentStatus.Posted || original.ReversalOfId is not null)
            throw new DomainException("stock_reverse_not_allowed");
        // A blank reason throws. Otherwise the reason is trimmed and limited to 200 characters.
        var why = string.IsNullOrWhiteSpace(reason) ? throw new DomainException("reason_required") : reason.Trim();
        if (why.Length > 200) why = why[..200];

        var rev = StockDocumentFactory.ReversalOf(original, reversalNo, businessDate, ctx);
        var movements = new List<StockMovement>();
        decimal value = 0m;
        // Movements are replayed in the same sequence order in which they were created.
        foreach (var m in originalMovements.OrderBy(x => x.Sequence))
        {
            if (!items.TryGetValue(m.StockItemId, out var item))
                throw new NotFoundException("Stok kalemi", m.StockItemId);
            decimal oh = onHand.TryGetValue(item.Id, out var o) ? o : 0m;
            // Yalnızca pozitif miktarlı giriş hareketlerinin maliyet etkisi geri alınır.
            bool reverseCost = m.Quantity > 0m && m.Type is StockMovementType.Purchase
                or StockMovementType.Opening or StockMovementType.BranchTransferIn;
            // Only positive receipt movements undo their effect on cost. Outbound movements,
            // transfers and counts only move quantities.
            if (reverseCost)
                item.ReverseReceipt(oh, m.Quantity, m.UnitCost);
            // Subtracting the signed quantity returns outbound stock. For example, a waste
            // movement of -5 with 2 on hand brings onHand back to 7.
            onHand[item.Id] = oh - m.Quantity;
            // Keeps the original type, warehouse and unit cost with the quantity negated. The
            // movement is tied to the reversal document and has no line id.
            var rm = new StockMovement(m.Type, m.StockItemId, m.WarehouseId, -m.Quantity,
                    m.UnitCost, ctx.Now, businessDate, ctx.UserId, ctx.UserName)
                .ForDocument(rev.Id, null)
                .WithReason(why, isReversal: true);
            // Maliyet daima orijinalin tam negatifi (QtyFromBase yuvarlaması sapıtabilir).
            rm.OverrideTotalCost(-m.TotalCost);
            movements.Add(rm);
            // A transfer's two movements have the same total, so skipping TransferIn counts the
            // transfer value once, as Post does.
            if (m.Type != StockMovementType.TransferIn) // transfer değeri çıkış hareketinde sayılır
                value += Math.Abs(m.TotalCost);
        }

        // The reversal is posted before the original is marked, so the original can record the
        // reversal's id.
        rev.MarkPosted(ctx, value);
        original.MarkReversed(rev.Id, why, ctx.Now);
        return (rev, movements);
    }

    /// <summary>
    /// Maps receipt document types to movement types. Any other document type throws.
    /// </summary>
    public static StockMovementType InboundType(StockDocumentType type) => type switch
    {
        StockDocumentType.Purchase => StockMovementType.Purchase,
        StockDocumentType.Opening => StockMovementType.Opening,
        StockDocumentType.BranchTransferIn => StockMovementType.BranchTransferIn,
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };

    /// <summary>
    /// Maps outbound document types to movement types. Any other document type throws.
    /// </summary>
    public static StockMovementType OutboundType(StockDocumentType type) => type switch
    {
        StockDocumentType.Waste => StockMovementType.Waste,
        StockDocumentType.SupplierReturn => StockMovementType.SupplierReturn,
        StockDocumentType.BranchTransferOut => StockMovementType.BranchTransferOut,
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };

    /// <summary>Hareket açıklaması: belge türüne göre (zayi sebebi, fatura no/tedarikçi,
    /// şube kodu).</summary>
    private static string? ReasonFor(StockDocument doc)
    {
        // For waste with a reason, the note is appended to the reason text: Expired with note "x"
        // gives "SKT geçti: x". For purchases and returns the invoice number is appended to the
        // supplier name only when present. Branch documents use the counterpart branch code, and
        // every other type uses the note.
        return doc.Type switch
        {
            StockDocumentType.Waste => doc.WasteReason is { } reason
                ? WasteReasonText(reason) + (doc.Note is null ? "" : ": " + doc.Note)
                : doc.Note,
            StockDocumentType.Purchase or StockDocumentType.SupplierReturn
                => doc.InvoiceNo is null
                    ? doc.SupplierName
                    : doc.SupplierName + " " + doc.InvoiceNo,
            StockDocumentType.BranchTransferOut or StockDocumentType.BranchTransferIn
                => doc.CounterpartyBranchCode,
            _ => doc.Note,
        };
    }

    /// <summary>Zayi sebebinin hareket açıklamasında kullanılan metni.</summary>
    public static string WasteReasonText(WasteReason reason) => reason switch
    {
        WasteReason.Expired => "SKT geçti",
        WasteReason.Spoiled => "Bozulma",
        WasteReason.Damaged => "Kırılma/dökülme",
        WasteReason.Preparation => "Hazırlık firesi",
        WasteReason.StaffMeal => "Personel yemeği",
        _ => "Diğer",
    };
}
