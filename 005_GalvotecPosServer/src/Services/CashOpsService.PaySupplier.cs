using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Blagajničke operacije: dobavljačka plaćanja.
/// Red plaćanja i CashMovement se snimaju u istom SaveChanges pozivu, atomski.
/// </summary>
public sealed partial class CashOpsService
{
    /// <summary>
    /// Dobavljačko plaćanje. Dve mogućnosti:
    /// 1) uz dokument — plaćanje dokumenta: ne sme premašiti njegov preostali dug (robni iznos − već plaćeno);
    /// 2) samo uz dobavljača — opšte plaćanje na račun dobavljača.
    /// Plaćanje virmanom ne dira blagajnu; gotovinsko ide na otvorenu sesiju blagajnice. Knjiži se "Supplier.Pay".
    /// </summary>
    public async Task<SupplierPaymentDto> PaySupplierAsync(SupplierPaymentRequest r, CancellationToken ct = default)
    {
        // Checks the permission before any lookup, so a caller without it never reaches a document
        // or supplier read.
        var op = await opContexts.CreateAsync("Supplier.Pay", false, ct);
        op.Require(Permission.OpenShift);
        // Rounds before the sign check, so an amount that rounds to zero is rejected like a
        // negative one.
        var amount = MoneyMath.Round(r.Amount);
        if (amount <= 0) throw new DomainException("Neispravan iznos.");
        Guid? supplierId;
        string? supplierName;
        string? docCode = null;
        if (r.DocumentId is { } docId)
        {
            var doc = await db.StockDocuments.AsNoTracking().FirstOrDefaultAsync(x => x.Id == docId, ct)
                      ?? throw new NotFoundException("Dokument", docId);
            if (doc.Type != StockDocumentType.UlazFaktura || doc.Status != StockDocumentStatus.Posted
                || doc.ReversalOfId != null)
                throw new DomainException("Plaćanje je moguće samo za knjižena ulazna dokumenta koja nisu storna.");
            // The nullable cast makes the sum of no rows come back as null, which becomes 0;
            // without it a document with no payments yet would fail the sum.
            var paid = await db.SupplierPayments.AsNoTracking().Where(p => p.DocumentId == docId).SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;
            // Example: gross total 1000.00 with 400.00 already paid leaves 600.00, so 600.00
            // passes and 600.01 is rejected.
            var remaining = doc.GrossTotal - paid;
            if (amount > remaining)
                throw new DomainException("Iznos plaćanja je veći od preostalog duga po dokumentu.");
            supplierId = doc.SupplierId;
            supplierName = doc.SupplierName;
            docCode = doc.Code;
        }
        else
        {
            if (r.SupplierId == null) throw new DomainException("Navedite dokument ili dobavljača.");
            supplierId = r.SupplierId;
            supplierName = null;
        }
        // Naziv dobavljača u snapshot-u čita se iz tabele dobavljača.
        if (supplierId != null)
        {
            var sid = supplierId.Value;
            // The supplier must still exist in the table; the name stored on the document is only
            // a fallback and is overwritten here.
            var sname = await db.Suppliers.AsNoTracking().Where(s => s.Id == sid).Select(s => s.Name).FirstOrDefaultAsync(ct)
                        ?? throw new NotFoundException("Dobavljač", sid);
            supplierName = sname;
        }
        // Only reached when there is no supplier id at all, as a document without a supplier.
        supplierName ??= "—";

        var today = await businessDate.GetBusinessDateAsync(db, ct);
        var payment = new SupplierPayment(supplierId, supplierName, r.DocumentId, docCode, amount, r.Method, today, r.Note, op);
        if (r.Method == SupplierPaymentMethod.Cash)
        {
            var session = await cashReg.FindOpenSessionForPaymentAsync(op.DeviceId, ct)
                   ?? throw new DomainException("Nema otvorene blagajne na ovoj kasi. Otvorite blagajnu u modulu Blagajna.");
            // The session is loaded again for update so the cash movement joins it; the payment
            // row and the movement are saved in the one SaveChanges below.
            var sess = await LoadSessionForUpdateAsync(session.Id, ct);
            var linkedSessionDate = sess.BusinessDate;
            var movement = sess.AddSupplierPayment(amount, supplierName, docCode, payment.Id, await GetDestinationAsync(ct), op);
            // Keeps the session's business date on the payment, which can differ from today's
            // business date.
            payment.LinkCash(movement.Id, linkedSessionDate);
        }
        db.SupplierPayments.Add(payment);
        await db.SaveChangesAsync(ct);
        // DocumentRemaining: preostali dug po dokumentu posle ovog plaćanja (samo kad je plaćanje vezano za dokument).
        decimal? docRemaining = null;
        if (r.DocumentId is { } rdocId)
        {
            // Read after saving, so the sum includes this payment and the result is the debt left
            // on the document.
            var doc = await db.StockDocuments.AsNoTracking().Where(x => x.Id == rdocId).Select(x => new { x.GrossTotal }).FirstAsync(ct);
            var paid = await db.SupplierPayments.AsNoTracking().Where(p => p.DocumentId == rdocId).SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;
            docRemaining = doc.GrossTotal - paid;
        }
        // SupplierBalance: preostali dug prema dobavljaču (svi neplaćeni dokumenti − opšta plaćanja) — ažurno odmah.
        decimal? supBalance = null;
        if (supplierId != null)
        {
            var balances = await SupplierBalancesAsync(ct);
            supBalance = balances.FirstOrDefault(b => b.SupplierId == supplierId)?.Remaining;
        }
        return new SupplierPaymentDto(payment.Id, supplierId, supplierName, r.DocumentId, docCode, amount, r.Method,
            payment.PaidAt, payment.UserName, payment.CashMovementId, docRemaining, supBalance);
    }
}
