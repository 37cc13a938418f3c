/*
 * Implements the stock side of an in-memory demo POS API: branch transfers, listing and fetching
 * stock documents, reversing posted documents, the count workflow and the per-item stock card. All
 * operations read and change shared collections: documents in _stockDocuments, movements in
 * _stockMovements, items in _stockItems, plus _warehouses and _checkpoints. A count is created as
 * Pending, its lines are edited only while Pending, and it ends either Posted by approval, which
 * applies the count differences as movements, or Cancelled. A reversal copies a posted,
 * non-reversal document, applies the negated movements of the original and marks the original
 * Reversed.
 */
using System.Net;
using System.Text.RegularExpressions;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Services.Api;
using LineSlot = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoStockDocumentLine;
using DocSlot = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoStockDocument;

namespace Galvotec.Pos.Desktop.Services.Demo;

// Şubeler arası transfer, stok belgeleri, stok sayımı ve stok kartı detayı.
public sealed partial class DemoPosApi
{
    // ---- Şubeler arası transfer ----

    public Task<StockDocumentDto> CreateBranchTransferAsync(BranchTransferRequest r, bool outbound, IdempotencyToken? idem = null, CancellationToken ct = default) =>
        Op(() => Idempotent(idem, outbound ? "transfer.out.create" : "transfer.in.create", () =>
        {
            Require(Permission.StockManage);
            // A null branch code is tested as an empty string and fails the pattern, so the
            // ToUpperInvariant call below never sees null.
            if (!Regex.IsMatch(r.BranchCode ?? "", @"^[A-Za-z0-9]{2,8}$"))
                throw Ex("Şube kodu 2–8 harfli/rakamlı olmalı.", "INV_BRANCH_CODE_INVALID", HttpStatusCode.UnprocessableEntity);

            var type = outbound ? StockDocumentType.Transfer : StockDocumentType.Transfer;
            var doc = BuildDoc(type, r.WarehouseId, r.Note, r.Lines, adjustIn: !outbound);
            // The upper-cased branch code is kept in WaybillNo, e.g. "ist01" becomes "IST01".
            doc.WaybillNo = r.BranchCode.ToUpperInvariant();
            doc.ExternalReference = Clean(r.ExternalReference);
            Stash(doc);

            // Outbound requests post TransferOut movements and inbound requests post TransferIn
            // movements, both against the request's own warehouse.
            if (outbound)
                ApplyMoves(doc, StockMovementType.TransferOut, r.WarehouseId);
            else
                ApplyMoves(doc, StockMovementType.TransferIn, r.WarehouseId);

            return Document(doc);
        }));

    // ---- Stok belgeleri ----

    public Task<PagedResult<StockDocumentSummaryDto>> GetStockDocumentsAsync(StockDocumentQuery q, CancellationToken ct = default) =>
        Op(() =>
        {
            Require(Permission.StockView, Permission.StockManage, Permission.StockManage);
            // A document passes only if it matches every filter that is set. Null filters are
            // ignored, and results are sorted newest first by CreatedAt.
            var rows = _stockDocuments.Values.Where(d =>
                (q.Type == null || d.Type == q.Type.Value) &&
                (q.Status == null || d.Status == q.Status.Value) &&
                (q.From == null || d.DocumentDate >= q.From.Value) &&
                (q.To == null || d.DocumentDate <= q.To.Value) &&
                (q.SupplierId == null || d.SupplierId == q.SupplierId)).OrderByDescending(d => d.CreatedAt).ToList();
            // Example: page 2 with size 20 skips the first 20 filtered rows and takes the next 20,
            // while the total reported is the full filtered count.
            var (page, size) = Paging.Normalize(q.Page, q.PageSize);
            return new PagedResult<StockDocumentSummaryDto>(
                rows.Skip((page - 1) * size).Take(size).Select(ToSummary).ToList(), page, size, rows.Count);
        });

    public Task<StockDocumentDto> GetStockDocumentAsync(Guid id, CancellationToken ct = default) =>
        Op(() =>
        {
            Require(Permission.StockView, Permission.StockManage, Permission.StockManage);
            return Document(Doc(id));
        });

    private DocSlot Doc(Guid id)
    {
        // An unknown id fails with a 404-style not-found error.
        if (!_stockDocuments.TryGetValue(id, out var doc))
            throw Ex("Belge bulunamadı.", "INV_DOC_NOT_FOUND", HttpStatusCode.NotFound);
        return doc;
    }

    // Ters kayıt — aynı hareketlerin tersi, ilk maliyetle.
    public Task<StockDocumentDto> ReverseStockDocumentAsync(Guid id, ReverseDocumentRequest r, string? approvalPin,
        IdempotencyToken? idem = null, CancellationToken ct = default) =>
        Op(() => Idempotent(idem, $"stockDoc.reverse.{id}", () =>
        {
            Require(Permission.StockManage, approvalPin);
            // A null reason becomes empty, and padding is trimmed before the length check, so "
            // ab " is rejected.
            var reason = (r.Reason ?? string.Empty).Trim();
            if (reason.Length < 3)
                throw Ex("Ters kayıt sebebi zorunlu (en az 3 karakter).", "REQUEST_INVALID_PAYLOAD", HttpStatusCode.BadRequest);
            // Reversal rules are checked before anything is stashed or moved, so a rejected
            // request leaves no partial reversal behind.
            var original = Doc(id);
            if (original.Status == StockDocumentStatus.Reversed)
                throw Ex("Taslaklar iptal edilir, ters kayıt yapılmaz.", "INV_DOC_REVERSE_DRAFT", HttpStatusCode.UnprocessableEntity);
            // Only a posted document that is not itself a reversal can be reversed. A reversal
            // carries its source id in ReversalOfId, so reversing a reversal is rejected here.
            if (original.ReversalOfId != null || original.Status != StockDocumentStatus.Posted)
                throw Ex("Yalnız aktif belge ters kaydedilebilir.", "INV_DOC_REVERSE_KIND", HttpStatusCode.UnprocessableEntity);

            // The reversal copies the original's header and builds new line objects field by
            // field, so the two documents never share lines; ReversalOfId links it back and the
            // note is the original code with "·REV".
            var rev = new DocSlot
            {
                Type = original.Type, DocumentDate = _today, CreatedByName = CurrentUser().Name,
                WarehouseId = original.WarehouseId, SupplierId = original.SupplierId, TargetWarehouseId = original.TargetWarehouseId, SupplierName = original.SupplierName, InvoiceNo = original.InvoiceNo,
                WaybillNo = original.WaybillNo, DueDate = original.DueDate, ReversalOfId = original.Id,
                ReversalReason = reason,
                Note = original.Code + "·REV",
                Lines = original.Lines.Select(l => new LineSlot
                {
                    LineNo = l.LineNo, StockItemId = l.StockItemId, Qty = l.Qty, UnitLabel = l.UnitLabel, BaseQty = l.BaseQty,
                    UnitPrice = l.UnitPrice, LineTotal = l.LineTotal, BatchNo = l.BatchNo,
                    AverageCost = l.AverageCost, UnitCost = l.UnitCost, SystemQty = l.SystemQty, CountedQty = l.CountedQty
                }).ToList()
            };
            Stash(rev);

            // The loop runs over a copy of _stockMovements, so the list can change inside the loop
            // without breaking the enumeration; only this document's non-adjustment movements are
            // reversed.
            foreach (var orig in _stockMovements.ToList().Where(m => m.DocumentId == original.Id && !m.IsAdjustment))
            {
                var item = _stockItems[orig.ItemId];
                if (orig.Qty > 0 && (orig.Type == StockMovementType.Purchase || orig.Type == StockMovementType.Purchase ||
                                     orig.Type == StockMovementType.TransferIn))
                {
                    // Undoing an incoming movement backs its cost out of the average. Example: 10
                    // on hand at average 5, reversing a purchase of 4 at cost 8 gives (50 − 32) /
                    // 6 = 3.
                    var onHand = AvailableD(item.Id, null);
                    // When the reversed quantity would leave nothing or a negative amount on hand,
                    // the division is skipped and the average cost stays as it was.
                    if (onHand - orig.Qty > 0)
                        item.AverageCost = RoundCost(((onHand * item.AverageCost) - (orig.Qty * orig.Cost)) / (onHand - orig.Qty));
                }
                // Each movement is applied again with its quantity negated and its original cost,
                // so the reversal uses the cost of the first posting.
                ApplyD(orig.Type, item, orig.WarehouseId, -orig.Qty, orig.Cost, rev, reason, true);
            }

            // The original is marked Reversed only after all counter-movements are applied, and it
            // records the reversal id and reason.
            original.Status = StockDocumentStatus.Reversed;
            original.ReversedById = rev.Id;
            original.ReversalReason = reason;
            return Document(rev);
        }));

    // ---- Stok sayımı ----

    public Task<StockDocumentDto> StartCountAsync(StartCountRequest r, CancellationToken ct = default) =>
        Op(() =>
        {
            Require(Permission.StockManage);
            Wh(r.WarehouseId);
            var doc = new DocSlot { Type = StockDocumentType.Count, Status = StockDocumentStatus.Pending,
                DocumentDate = _today, CreatedByName = CurrentUser().Name, WarehouseId = r.WarehouseId, Note = Clean(r.Note) };
            // A new count has nothing to remove, so an empty removal list is passed.
            Fill(doc, r.Lines, Array.Empty<Guid>());
            return Stash(doc);
        });

    private void Fill(DocSlot doc, IReadOnlyList<CountLineRequest> lines, IReadOnlyList<Guid> remove)
    {
        // StartCountAsync creates the document as Pending, so its first fill passes this check;
        // later edits fail once the count is approved or cancelled.
        if (doc.Status != StockDocumentStatus.Pending)
            throw Ex("Yalnız taslak sayım düzenlenebilir.", "INV_COUNT_LOCKED", HttpStatusCode.UnprocessableEntity);
        // Removals run before additions, so an item that is both removed and sent again gets a new
        // line with a fresh system quantity.
        doc.Lines.RemoveAll(l => remove.Contains(l.StockItemId));
        foreach (var line in lines)
        {
            var item = Item(line.StockItemId);
            var (factor, unitName) = ResolveUnit(item, line.Unit, line.ConversionId);
            // An existing line keeps the SystemQty and UnitCost taken when it was first added;
            // only the counted fields are overwritten, and if one request repeats an item, its
            // last entry wins.
            var slot = doc.Lines.FirstOrDefault(x => x.StockItemId == item.Id) ?? new LineSlot
            {
                StockItemId = item.Id, SystemQty = AvailableD(item.Id, doc.WarehouseId), UnitCost = item.AverageCost
            };
            if (!doc.Lines.Contains(slot))
                doc.Lines.Add(slot);
            slot.Qty = line.CountedQuantity;
            slot.UnitLabel = unitName;
            // Counted quantity is turned into base units, e.g. 3 of a unit with factor 12 gives
            // 36, while Qty keeps the entered 3.
            slot.CountedQty = Round(line.CountedQuantity * factor);
            slot.BaseQty = slot.CountedQty.Value;
        }
        // Lines are renumbered 1..n after every edit, so removals leave no gaps.
        for (var i = 0; i < doc.Lines.Count; i++) doc.Lines[i].LineNo = i + 1;
    }

    private DocSlot CountDoc(Guid id)
    {
        var doc = Doc(id);
        // A document of another type gets the same not-found error as a missing id.
        if (doc.Type != StockDocumentType.Count)
            throw Ex("Sayım belgesi bulunamadı.", "INV_DOC_NOT_FOUND", HttpStatusCode.NotFound);
        return doc;
    }

    public Task<StockDocumentDto> GetCountAsync(Guid id, CancellationToken ct = default) =>
        Op(() =>
        {
            Require(Permission.StockView, Permission.StockManage);
            return Document(CountDoc(id));
        });

    public Task<StockDocumentDto> SetCountLinesAsync(Guid id, CountLinesRequest r, CancellationToken ct = default) =>
        Op(() =>
        {
            Require(Permission.StockManage);
            var doc = CountDoc(id);
            Fill(doc, r.Lines, r.RemoveItemIds);
            return Document(doc);
        });

    public int CountApprovals
    {
        get => _countApprovals;
        private set => _countApprovals = value;
    }

    public Task<StockDocumentDto> ApproveCountAsync(Guid id, string? approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default) =>
        Op(() => Idempotent(idem, $"count.approve.{id}", () =>
        {
            Gate(LicensedModule.Inventory);
            var me = Require(Permission.StockManage, approvalPin);
            var doc = CountDoc(id);
            // Approval needs a Pending count with at least one line.
            if (doc.Status != StockDocumentStatus.Pending)
                throw Ex("Yalnız taslak sayım onaylanabilir.", "INV_COUNT_LOCKED", HttpStatusCode.UnprocessableEntity);
            if (doc.Lines.Count == 0)
                throw Ex("Onay öncesi sayımda en az bir kalem olmalı.", "INV_COUNT_EMPTY", HttpStatusCode.UnprocessableEntity);

            // Yalnız gerçek fark hareket üretir.
            foreach (var line in doc.Lines)
            {
                // A missing counted or system quantity counts as 0. Example: counted 12, system 10
                // gives +2; equal amounts produce no movement.
                var delta = Round((line.CountedQty ?? 0) - (line.SystemQty ?? 0));
                if (delta == 0) continue;
                var item = _stockItems[line.StockItemId];
                // The line cost is refreshed to the average cost at approval time, replacing the
                // value stored when the line was added.
                line.UnitCost = item.AverageCost;
                ApplyD(StockMovementType.CountAdjustment, item, doc.WarehouseId, delta, item.AverageCost, doc, "Stok sayım farkı", false);
            }
            doc.Status = StockDocumentStatus.Posted;
            // If Require returns no user, the approver name falls back to the current user.
            doc.ApprovedBy = me?.Name ?? CurrentUser().Name;
            doc.ApprovedAt = DateTimeOffset.Now;
            // CountApprovals counts successful count approvals.
            CountApprovals++;
            return Document(doc);
        }));

    public Task<StockDocumentDto> CancelCountAsync(Guid id, CancelCountRequest r, string? approvalPin, CancellationToken ct = default) =>
        Op(() =>
        {
            Gate(LicensedModule.Inventory);
            Require(Permission.StockManage, approvalPin);
            var doc = CountDoc(id);
            // Cancelling only changes status and note; no stock movements are applied here.
            if (doc.Status != StockDocumentStatus.Pending)
                throw Ex("Yalnız taslak sayım iptal edilebilir.", "INV_COUNT_LOCKED", HttpStatusCode.UnprocessableEntity);
            doc.Status = StockDocumentStatus.Cancelled;
            // Example: note "A" with reason " damaged " gives "A · damaged"; with no note the
            // leading " · " is trimmed away, leaving "damaged".
            doc.Note = string.IsNullOrWhiteSpace(r.Reason) ? doc.Note : $"{doc.Note} · {r.Reason.Trim()}".Trim(' ', '·');
            return Document(doc);
        });

    // ---- Stok kartı detayı (yerel) ----

    public Task<StockItemCardDto> GetStockItemCardAsync(Guid id, CancellationToken ct = default) =>
        Op(() =>
        {
            Require(Permission.StockManage);
            var item = Item(id);
            // Depo başına seviye; sıfır olanlar gösterilmez.
            var warehouses = _stockMovements.Where(m => m.ItemId == id)
                .GroupBy(m => m.WarehouseId)
                .Select(g => new StockWarehouseLevelDto(g.Key,
                    _warehouses.GetValueOrDefault(g.Key)?.Name ?? "Bilinmeyen depo", Round(g.Sum(m => m.Qty))))
                .Where(l => l.Quantity != 0)
                .OrderBy(l => l.WarehouseName)
                .ToList();
            // The most recent 30 movements of the item, taken by descending movement id.
            var ops = _stockMovements.Where(m => m.ItemId == id)
                .OrderByDescending(m => m.Id)
                .Take(30)
                .Select(ToMovement)
                .ToList();
            // Reverse works on storage order, so the newest-first order depends on checkpoints
            // being appended oldest first.
            var costHistory = _checkpoints
                .Where(c => c.Item1 == id)
                .Reverse()
                .Select(c => c.Item2) // en yeni önce
                .Take(10) // son 10 değişim
                .ToList();
            return new StockItemCardDto(ToCard(item), warehouses, ops, costHistory);
        });
}
