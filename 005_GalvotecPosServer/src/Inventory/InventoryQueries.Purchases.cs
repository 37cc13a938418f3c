/*
 * Builds a read-only supplier purchase report for a date range. It resolves the range from the
 * business date, loads purchase and supplier-return documents that are neither Pending nor
 * Reversed, groups them by supplier with totals, and lists every loaded document as a summary.
 */
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using StockDocumentStatus = Galvotec.Pos.Core.Inventory.StockDocumentStatus;
using StockDocumentType = Galvotec.Pos.Core.Inventory.StockDocumentType;

namespace Galvotec.Pos.Server.Inventory;

/// <summary>
/// Upiti za pregled zaliha i nabavki (samo čitanje, bez praćenja izmena).
/// </summary>
public sealed partial class InventoryQueries
{
	private async Task<(DateOnly From, DateOnly To)> ResolveRangeAsync(DateOnly? from, DateOnly? to, CancellationToken ct)
	{
		// With both dates null the range is the single current business date; with only the end
		// given, the start defaults to that same day.
		var today = await clock.GetBusinessDateAsync(db, ct);
		var resolvedTo = to ?? today;
		var resolvedFrom = from ?? resolvedTo;
		// Rejects a reversed range or a span wider than MaxRangeDays, e.g. day numbers 10 and 1
		// give a span of 9.
		if (resolvedFrom > resolvedTo || resolvedTo.DayNumber - resolvedFrom.DayNumber > MaxRangeDays)
			throw new DomainException(
				"Datum od mora biti pre datuma do, najviše 366 dana.");

		return (resolvedFrom, resolvedTo);
	}

	/// <summary>
	/// Nabavke po dobavljaču u opsegu: prijemnice i povraćaji dobavljaču koji nisu u nacrtu ni
	/// stornirani, sa zbirovima po dobavljaču i listom dokumenata.
	/// </summary>
	public async Task<SupplierPurchaseReportDto> PurchasesAsync(
		DateOnly? from, DateOnly? to, Guid? supplierId, CancellationToken ct)
	{
		var (resolvedFrom, resolvedTo) = await ResolveRangeAsync(from, to, ct);
		IQueryable<StockDocument> query = db.StockDocuments.AsNoTracking()
			.Include(d => d.Lines)
			.Where(d => d.BusinessDate >= resolvedFrom && d.BusinessDate <= resolvedTo)
			.Where(d => d.Type == StockDocumentType.Purchase || d.Type == StockDocumentType.SupplierReturn)
			.Where(d => d.Status != StockDocumentStatus.Pending && d.Status != StockDocumentStatus.Reversed);
		if (supplierId is { } sid)
			query = query.Where(d => d.SupplierId == sid);

		// Split query loads the lines in a separate query instead of one joined result.
		var documents = await query.AsSplitQuery().OrderBy(d => d.CreatedAt).ToListAsync(ct);
		// Loads all warehouse names so each summary can resolve its warehouse by id.
		var names = await db.Warehouses.AsNoTracking().ToDictionaryAsync(w => w.Id, w => w.Name, ct);

		var suppliers = documents
			.GroupBy(d => new { d.SupplierId, Name = d.SupplierName ?? Strings.UnknownSupplier })
			.Select(g =>
			{
				var docs = g.Where(d => d.Type == StockDocumentType.Purchase).ToList();
				var returns = g.Where(d => d.Type == StockDocumentType.SupplierReturn).ToList();
				return new SupplierPurchaseDto(
					g.Key.SupplierId,
					g.Key.Name,
					docs.Count(d => d.ReversalOfId is null && d.Status == StockDocumentStatus.Posted),
					docs.Sum(d => d.NetTotal),
					docs.Sum(d => d.VatTotal),
					docs.Sum(d => d.GrossTotal),
					returns.Sum(d => d.NetTotal));
			})
			.OrderByDescending(s => s.GrossTotal)
			.ToList();

		// Report totals add up supplier rows, so return amounts are not included in them.
		return new SupplierPurchaseReportDto(
			resolvedFrom, resolvedTo,
			suppliers.Sum(s => s.NetTotal), suppliers.Sum(s => s.VatTotal), suppliers.Sum(s => s.GrossTotal),
			suppliers,
			documents.Select(d => d.ToSummary(names)).ToList());
	}
}
