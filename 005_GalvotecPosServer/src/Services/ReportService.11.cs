using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
namespace Galvotec.Pos.Server.Services;

public sealed partial class ReportService
{
    public async Task<FiscalReturnSummaryDto?> GetFiscalReturnSummaryAsync(DateOnly day, CancellationToken ct)
    {
        // Only the four amounts are projected, so the sums run in memory over plain values rather
        // than tracked entities.
        List<(decimal Amount, decimal CashAmount, decimal CardAmount, decimal MealCardAmount)> rows =
            await mcc.FiscalReturns.AsNoTracking()
                .Where(fiscalReturn => fiscalReturn.BusinessDate == day)
                .Select(fiscalReturn => new ValueTuple<decimal, decimal, decimal, decimal>(fiscalReturn.Amount, fiscalReturn.CashAmount, fiscalReturn.CardAmount, fiscalReturn.MealCardAmount))
                .ToListAsync(ct);

        // An empty day yields null rather than a summary of zeros, so callers can tell "no
        // refunds" apart from refunds that net to zero.
        if (rows.Count == 0)
        {
            return null;
        }

        return new FiscalReturnSummaryDto(
            rows.Count,
            rows.Sum(row => row.Amount),
            rows.Sum(row => row.CashAmount),
            rows.Sum(row => row.CardAmount),
            rows.Sum(row => row.MealCardAmount));
    }

    public async Task<IReadOnlyList<FiscalReturnDto>?> GetFiscalReturnsAsync(DateOnly day, CancellationToken ct)
    {
        List<FiscalReturn> returns = await mcc.FiscalReturns.AsNoTracking()
            .Where(fiscalReturn => fiscalReturn.BusinessDate == day)
            .OrderBy(fiscalReturn => fiscalReturn.At)
            .ToListAsync(ct);

        // Null for an empty day, matching the summary method; otherwise the refunds come back in
        // the order of their timestamp.
        return returns.Count == 0 ? null : returns.Select(OrderService.ToDto).ToList();
    }

    public async Task<string> BuildDailyReportNoteAsync(DateOnly day, CancellationToken ct)
    {
        // The voided count and the section figures are awaited one after the other, so both
        // queries never run at the same time on the shared context.
        int revoked = await e(day, ct);
        List<string> sections = await F(day, ct);

        List<string> lines = new();
        if (revoked > 0)
        {
            lines.Add($"{revoked} анулирани чека");
        }
        if (sections.Count > 0)
        {
            lines.Add("По секции:" + string.Join(" · ", sections));
        }

        // With no voided receipts and no section figures the note is empty rather than a bare
        // heading.
        if (lines.Count == 0)
        {
            return string.Empty;
        }

        return "Дневен отчет за " + string.Join(" · ", lines) + ".";
    }

    public async Task<ProductSalesReportDto> GetProductSalesReportAsync(ProductSalesQuery query, CancellationToken ct)
    {
        var (from, to) = await fqkz(query, ct);

        var allLines = await fqlb(from, to, query, ct);

        // Names are fetched once for the distinct product ids and reused by every grouping below;
        // a product missing from the lookup gets the unknown-product label instead of failing.
        var productNames = await fqle(allLines.Select(l => l.ProductId).ToHashSet(), ct);

        var itemsByProduct = allLines.GroupBy(l => l.ProductId)
            .Select(g => new ProductSalesItem(
                g.Key,
                productNames.GetValueOrDefault(g.Key) ?? "(непознат продукт)",
                g.Sum(l => l.LineTotal),
                g.Sum(l => l.VatAmount),
                g.Sum(l => l.Qty),
                g.Sum(l => l.CostAmount)))
            .ToList();

        // Groups stay empty unless a grouping is requested; the flat per-product list is always
        // filled.
        var groups = new List<ProductSalesGroup>();

        if (query.GroupBy == ProductSalesGroupBy.Section)
        {
            var sectionMap = await fqlg(allLines.Select(l => l.ProductId).ToHashSet(), ct);

            // Lines whose product has no section mapping share the null key and are reported
            // together under the no-section label.
            groups = allLines.GroupBy(l => sectionMap.GetValueOrDefault(l.ProductId))
                .Select(g => new ProductSalesGroup(
                    SectionName: g.Key ?? "Без секция",
                    Items: g.GroupBy(l => l.ProductId)
                        .Select(pg => new ProductSalesItem(
                            pg.Key,
                            productNames.GetValueOrDefault(pg.Key) ?? "(непознат продукт)",
                            pg.Sum(l => l.LineTotal),
                            pg.Sum(l => l.VatAmount),
                            pg.Sum(l => l.Qty),
                            pg.Sum(l => l.CostAmount)))
                        .ToList()))
                .ToList();
        }
        else if (query.GroupBy == ProductSalesGroupBy.OrderType)
        {
            var orderIds = allLines.Select(l => l.OrderId).Distinct().ToList();

            var orderTypes = await fqlc(orderIds, ct);

            // The group key is the order's type as a string, and an order with no type entry falls
            // back to TABLE, so it is labelled as a table order; every other type value is
            // labelled as takeaway.
            groups = allLines.GroupBy(l => orderTypes.GetValueOrDefault(l.OrderId))
                .Select(g => new ProductSalesGroup(
                    SectionName: (g.Key ?? Galvotec.Pos.Core.Orders.OrderServiceType.TABLE.ToString()) == Galvotec.Pos.Core.Orders.OrderServiceType.TABLE.ToString() ? "На масата" : "За вкъщи",
                    Items: g.GroupBy(l => l.ProductId)
                        .Select(pg => new ProductSalesItem(
                            pg.Key,
                            productNames.GetValueOrDefault(pg.Key) ?? "(непознат продукт)",
                            pg.Sum(l => l.LineTotal),
                            pg.Sum(l => l.VatAmount),
                            pg.Sum(l => l.Qty),
                            pg.Sum(l => l.CostAmount)))
                        .ToList()))
                .ToList();
        }
        else if (query.GroupBy == ProductSalesGroupBy.Waiter)
        {
            // Distinct order ids keep the waiter lookup to one entry per order even when an order
            // has many lines.
            var orderIds = allLines.Select(l => l.OrderId).Distinct().ToList();

            var waiters = await fqld(orderIds, ct);

            groups = allLines.GroupBy(l => waiters.GetValueOrDefault(l.OrderId))
                .Select(g => new ProductSalesGroup(
                    SectionName: g.Key ?? "(непознат сервитьор)",
                    Items: g.GroupBy(l => l.ProductId)
                        .Select(pg => new ProductSalesItem(
                            pg.Key,
                            productNames.GetValueOrDefault(pg.Key) ?? "(непознат продукт)",
                            pg.Sum(l => l.LineTotal),
                            pg.Sum(l => l.VatAmount),
                            pg.Sum(l => l.Qty),
                            pg.Sum(l => l.CostAmount)))
                        .ToList()))
                .ToList();
        }

        return new ProductSalesReportDto(from, to, itemsByProduct, groups);
    }
}
