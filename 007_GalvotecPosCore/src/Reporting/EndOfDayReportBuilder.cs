/*
 * Builds the end-of-day report for one business day from plain in-memory data, with no I/O. Build
 * keeps only the orders, returns, top-ups and cash sessions whose BusinessDate matches the
 * requested day, then derives every total from those lists. Returns enter as negative amounts: in
 * the tax breakdown, in net sales, in the payment-type rows, in product quantities and in each
 * waiter's revenue. NetPayments, BuildProductSales and BuildUserSales are also public and can be
 * called directly, but they do no date filtering of their own. Receipt counting is done per order
 * by SaleCountOf and RealReceiptCount.
 */
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Loyalty;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Core.Reporting;

/// <summary>
/// Saf raporlama hesabı — I/O yok. Bir iş günündeki SİPARİŞLER (kapatılanlardan
/// ciro/kırılımlar), İADELER (ciroda düşülür), İPTAL satırları ve kasa vardiyalarından
/// gün sonu raporunu üretir.
/// </summary>
public static class EndOfDayReportBuilder
{
    /// <summary>
    /// Fiş no'su bu prefix'lerden biriyle başlayan kayıtlar gerçek mali fiş sayılmaz:
    /// gerçek fiş adedi ve bölünmüş fiş sayımından hariç tutulur, raporda ayrıca
    /// bilgi olarak sayılır; toplamlar etkilenmez.
    /// </summary>
    internal static readonly string[] NonFiscalReceiptPrefixes =
        ["BF-", "EGITIM-", "SIM-"];

    /// <summary>
    /// The receipt number is trimmed at the start and compared without regard to case, so " sim-12"
    /// counts as non-fiscal. Callers check for null before calling.
    /// </summary>
    internal static bool IsNonFiscalReceiptNo(string receiptNo) =>
        NonFiscalReceiptPrefixes.Any(p => receiptNo.TrimStart().StartsWith(p,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Bir siparişin ödeme kayıtlarındaki gerçek fiş adedini döndürür: fiş no'lu aktif
    /// ödemelerin farklı <c>FiscalSaleKey</c>'leri (key null ise fiş no'nun kendisi).
    /// Aynı fiş no birden çok ödeme satırında olsa da çift SAYILMAZ. Fişli ödeme yoksa
    /// siparişin kendi fiş no'su varsa 1 sayılır.
    /// </summary>
    internal static int SaleCountOf(Order o)
    {
        // Payments that have a sale key are grouped by that key; the others are grouped by their
        // receipt number, prefixed with "#". For example, keys A, A and two payments without a key
        // carrying R1 give the set {A, #R1}, which is 2.
        var bySaleKey = o.ActivePayments
            .Where(p => p.FiscalReceiptNo is not null)
            .Select(p => p.FiscalSaleKey ?? $"#{p.FiscalReceiptNo}")
            .Distinct()
            .Count();
        // The order's own receipt number is used only when no active payment carries a receipt
        // number.
        return bySaleKey > 0 ? bySaleKey : (o.FiscalReceiptNo is null ? 0 : 1);
    }

    /// <summary>
    /// <see cref="SaleCountOf"/>'la aynı gruplama, yalnız (eğitim/sim) prefix'lileri
    /// dışarıda bırakır.
    /// </summary>
    internal static int RealReceiptCount(Order o)
    {
        // Prefixed receipts are dropped before grouping, so a payment split into one SIM- receipt
        // and one real receipt counts as 1.
        var bySaleKey = o.ActivePayments
            .Where(p => p.FiscalReceiptNo is not null && !IsNonFiscalReceiptNo(p.FiscalReceiptNo))
            .Select(p => p.FiscalSaleKey ?? $"#{p.FiscalReceiptNo}")
            .Distinct()
            .Count();
        if (bySaleKey > 0) return bySaleKey;
        var fallback = o.FiscalReceiptNo;
        // The fallback also ignores a prefixed order-level receipt number, so such an order counts
        // 0 real receipts.
        return fallback is null || IsNonFiscalReceiptNo(fallback) ? 0 : 1;
    }

    /// <summary>
    /// `now` is only stamped into GeneratedAt. `cashSalesBySession` is read only for sessions that
    /// are not closed. Leaving `counterTopUps` null makes CounterTopUps null rather than an empty
    /// summary.
    /// </summary>
    public static EndOfDayReport Build(
        DateOnly businessDate,
        IReadOnlyCollection<Order> orders,
        IReadOnlyCollection<CashRegisterSession> sessions,
        IReadOnlyDictionary<Guid, decimal> cashSalesBySession,
        DateTimeOffset now,
        string currency = "TRY",
        IReadOnlyCollection<LoyaltyCounterTopUp>? counterTopUps = null,
        IReadOnlyCollection<ReportReturn>? returns = null)
    {
        var dayOrders = orders.Where(o => o.BusinessDate == businessDate).ToList();
        var dayReturns = (returns ?? Array.Empty<ReportReturn>())
            .Where(r => r.BusinessDate == businessDate).ToList();
        var dayReturnLines = dayReturns.SelectMany(r => r.Lines).ToList();
        var closedOrders = dayOrders.Where(o => o.Status == OrderStatus.Closed).ToList();
        // Open orders are chosen by IsEditable, not by status, so they can overlap with none of
        // the closed or cancelled lists only as far as IsEditable excludes those statuses.
        var openOrders = dayOrders.Where(o => o.IsEditable).ToList();
        // A cancelled order that was merged into another order is not counted as a cancellation.
        var cancelledOrders = dayOrders.Where(o => o.Status == OrderStatus.Cancelled
                                                   && o.MergedIntoOrderId is null).ToList();
        var closedLines = closedOrders.SelectMany(o => o.ActiveLines).ToList();

        // Günlük KDV kırılımı: kapatılan siparişlerin satır bazlı KDV'si, iade satırları
        // eksi olarak eklenir (iade brütünden KDV ayrılır, matrah = brüt − KDV).
        var taxTotals = closedOrders.SelectMany(o => o.GetTaxBreakdown(TaxRounding.PerLine))
            .Concat(dayReturnLines.Select(l => new TaxLine(
                l.TaxRatePercent,
                -l.Amount,
                -(l.Amount - MoneyMath.SplitGross(l.Amount, l.TaxRatePercent).Tax),
                -MoneyMath.SplitGross(l.Amount, l.TaxRatePercent).Tax)))
            .GroupBy(t => t.RatePercent)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                var gross = g.Sum(t => t.GrossAmount);
                var net = g.Sum(t => t.NetAmount);
                // Tax is recomputed as gross minus net after summing, not summed from the lines. A
                // rate whose sales were fully returned nets to zero and is dropped by the filter
                // that follows.
                return new TaxRateTotal(g.Key, gross, net, gross - net);
            })
            .Where(t => t.GrossAmount != 0m || t.TaxAmount != 0m)
            .ToList();

        // Revenue is the sum of order TotalAmount, while GrossSales below sums line GrossAmount;
        // the two are different measures and need not match.
        var grossTotal = closedOrders.Sum(o => o.TotalAmount);
        var returnsTotal = dayReturns.Sum(r => r.Amount);
        var netTotal = grossTotal - returnsTotal;
        // The total tax already includes the negative return tax, so NetSalesExcludingTax
        // subtracts return tax along with return gross.
        var taxTotal = taxTotals.Sum(t => t.TaxAmount);

        // Günün tüm siparişlerindeki iptal edilmiş satırlar; operasyonel bilgi olarak
        // listelenir, mali etki yaratmaz.
        var voids = dayOrders.SelectMany(o => o.Lines.Where(l => l.IsVoided)
                .Select(l => (Order: o, Line: l)))
            .Select(x => new VoidLine(x.Order.OrderNo, x.Line.ProductName, x.Line.Quantity,
                x.Line.GrossAmount, x.Line.VoidReason, x.Line.VoidedByName,
                x.Line.VoidApprovedByUserId, x.Line.VoidedAt, x.Line.SentAt.HasValue))
            .OrderBy(v => v.VoidedAt)
            .ToList();

        var report = new EndOfDayReport
        {
            BusinessDate = businessDate,
            GeneratedAt = now,
            Currency = currency,
            ClosedOrderCount = closedOrders.Count,
            OpenOrderCount = openOrders.Count,
            OpenOrdersTotal = openOrders.Sum(o => o.TotalAmount),
            UnsentCollectionOrderCount = openOrders.Count(o =>
                o.ActivePayments.Any(p => p.FiscalReceiptNo is null)),
            UnsentCollectionTotal = openOrders.Sum(o => o.ActivePayments
                .Where(p => p.FiscalReceiptNo is null)
                .Sum(p => p.Amount)),
            CancelledOrderCount = cancelledOrders.Count,
            GuestCount = closedOrders.Sum(o => o.GuestCount),
            GrossSales = closedLines.Sum(l => l.GrossAmount),
            LineDiscountTotal = closedLines.Where(l => !l.IsComplimentary).Sum(l => l.DiscountAmount),
            CompTotal = closedLines
                .Where(l => l.IsComplimentary)
                .Sum(l => l.DiscountAmount),
            CompCount = closedLines.Count(l => l.IsComplimentary),
            OrderDiscountTotal = closedOrders.Sum(o => o.DiscountAmount),
            ServiceChargeTotal = closedOrders.Sum(o => o.ServiceChargeAmount),
            NetSales = netTotal,
            TaxTotal = taxTotal,
            NetSalesExcludingTax = netTotal - taxTotal,
            SaleCount = closedOrders.Sum(SaleCountOf),
            AverageTicket = closedOrders.Sum(SaleCountOf) > 0
                ? MoneyMath.Round(netTotal / closedOrders.Sum(SaleCountOf))
                : 0m,
            VoidedLineCount = voids.Count,
            VoidedTotal = voids.Sum(v => v.Amount),
            FiscalReceiptCount = closedOrders.Sum(RealReceiptCount),
            SplitReceiptOrderCount = closedOrders.Count(o => RealReceiptCount(o) > 1),
            NonFiscalReceiptCount = closedOrders.Count(o =>
                o.FiscalReceiptNo is not null && IsNonFiscalReceiptNo(o.FiscalReceiptNo)),
            ByPaymentType = NetPayments(closedOrders, dayReturns),
            ByTaxRate = taxTotals,
            ByOrderType = closedOrders
                .GroupBy(o => o.Type)
                .OrderBy(g => g.Key)
                .Select(g => new OrderTypeTotal(
                    g.Key,
                    g.Count(),
                    g.Sum(o => o.TotalAmount) - dayReturns.Where(r => r.OrderType == g.Key).Sum(r => r.Amount)))
                .ToList(),
            ProductSales = BuildProductSales(closedOrders, dayReturns),
            UserSales = BuildUserSales(closedOrders, dayReturns),
            ReturnCount = dayReturns.Count,
            ReturnTotal = returnsTotal,
            SalesBeforeReturns = grossTotal,
            Voids = voids,
            CounterTopUps = (counterTopUps is not null)
                ? CounterTopUpSummary.From(counterTopUps.Where(t => t.BusinessDate == businessDate))
                : null,
            // Günün kasa vardiyaları, açılış sırasına göre.
            CashSessions = sessions
                .Where(s => s.BusinessDate == businessDate)
                .OrderBy(s => s.OpenedAt)
                .Select(s =>
                {
                    // Expected cash, counted cash and difference are reported only for closed
                    // sessions; an open session gets null for all three.
                    var isClosed = s.Status == CashSessionStatus.Closed;
                    // Kapalı vardiyada kendi CashSalesTotal'ı; açık vardiya için
                    // verilen vardiya bazlı nakit satış dökümü.
                    var cashSales = isClosed
                        ? s.CashSalesTotal
                        : cashSalesBySession.GetValueOrDefault(s.Id);
                    return new CashSessionSummary(
                        s.Id,
                        s.RegisterName,
                        s.Status,
                        s.OpeningCash,
                        cashSales,
                        s.MovementsIn,
                        s.MovementsOut,
                        isClosed ? s.ExpectedCash : null,
                        isClosed ? s.CountedCash : null,
                        isClosed ? s.Difference : null);
                })
                .ToList()
        };

        return report;
    }

    /// <summary>
    /// Kapatılmış siparişlerin aktif ödemelerinden ödeme türü kırılımı. İadeler ilgili
    /// ödeme türünden eksi tutar olarak düşülür (adede eklenmez).
    /// </summary>
    public static IReadOnlyList<PaymentTypeTotal> NetPayments(
        IEnumerable<Order> closedOrders,
        IReadOnlyCollection<ReportReturn>? returns = null)
    {
        // Each active payment contributes a count of 1.
        var payments = closedOrders.SelectMany(o => o.ActivePayments)
            .Select(p => (p.Type, p.MealCardType, Count: 1, Amount: p.Amount)).ToList();
        // A single return can add up to three entries, one per non-zero tender. Each has a count
        // of 0, so it lowers the amount but not the count. For example, cash payments of 100 and
        // 50 with a cash return of 30 give Cash, count 2, amount 120.
        foreach (var r in returns ?? Array.Empty<ReportReturn>())
        {
            if (r.CashAmount != 0m)
                payments.Add((PaymentType.Cash, null, 0, -r.CashAmount));
            // Card refunds are booked under CreditCard with no meal-card type.
            if (r.CardAmount != 0m)
                payments.Add((PaymentType.CreditCard, null, 0, -r.CardAmount));
            if (r.MealCardAmount != 0m)
                payments.Add((PaymentType.MealCard, r.MealCardType, 0, -r.MealCardAmount));
        }
        // Meal cards are kept apart by their type. A tender that appears only through returns
        // still gets a row, with a count of 0 and a negative amount.
        return payments
            .GroupBy(p => new { p.Type, p.MealCardType })
            .OrderBy(g => g.Key.Type).ThenBy(g => g.Key.MealCardType)
            .Select(g => new PaymentTypeTotal(g.Key.Type, g.Key.MealCardType,
                g.Sum(p => p.Count), g.Sum(p => p.Amount)))
            .ToList();
    }

    /// <summary>
    /// Gerçek adet + iade satırları üzerinden (iade = eksi satır).
    /// </summary>
    public static IReadOnlyList<ProductSalesLine> BuildProductSales(
        IEnumerable<Order> closedOrders, IReadOnlyCollection<ReportReturn>? returns = null)
    {
        // IkramQty counts only complimentary quantity; return lines never reduce it.
        var items = closedOrders.SelectMany(o => o.ActiveLines)
            .Select(l => (l.ProductId, l.ProductName, l.Quantity, l.TotalAmount,
                         IkramQty: l.IsComplimentary ? l.Quantity : 0m))
            .Concat((returns ?? Array.Empty<ReportReturn>()).SelectMany(r => r.Lines)
                .Select(l => (l.ProductId, l.ProductName, Quantity: -l.Quantity, TotalAmount: -l.Amount, IkramQty: 0m)));
        // Grouping is by ProductId alone. The name comes from the first item in the group, which
        // is a sold line when one exists, because returns are concatenated after the sales. The
        // output is ordered by net quantity, largest first, with ties broken by name.
        return items
            .GroupBy(l => l.ProductId)
            .Select(g => new ProductSalesLine(g.Key, g.First().ProductName,
                g.Sum(l => l.Quantity), g.Sum(l => l.TotalAmount), g.Sum(l => l.IkramQty)))
            .OrderByDescending(p => p.Quantity)
            .ThenBy(p => p.ProductName)
            .ToList();
    }

    /// <summary>
    /// Garson bazlı (sipariş üzerindeki kullanıcı/isim) satış: kapatılmış sipariş sayısı,
    /// cirosu ve misafir sayısı. İadeler aynı kişinin cirosundan düşülür (kişinin
    /// siparişi yoksa yalnız eksi satır eklenir).
    /// </summary>
    public static IReadOnlyList<UserSalesLine> BuildUserSales(
        IEnumerable<Order> closedOrders, IReadOnlyCollection<ReportReturn>? returns = null)
    {
        // Grouping uses both id and name, so the same user id with two different names gives two
        // rows.
        var lines = closedOrders
            .GroupBy(o => new { o.WaiterUserId, o.WaiterName })
            .Select(g => new UserSalesLine(g.Key.WaiterUserId, g.Key.WaiterName,
                g.Count(), g.Sum(o => o.TotalAmount), g.Sum(o => o.GuestCount)))
            .ToList();

        foreach (var r in returns ?? Array.Empty<ReportReturn>())
        {
            // A return is matched by user id only and applied to the first matching row. Because
            // records are immutable, that row is replaced with a copy that has the lowered Amount.
            var idx = lines.FindIndex(u => u.UserId == r.WaiterUserId);
            if (idx >= 0)
                lines[idx] = lines[idx] with { Amount = lines[idx].Amount - r.Amount };
            else
                lines.Add(new UserSalesLine(r.WaiterUserId, r.WaiterName, 0, -r.Amount, 0));
        }

        // Rows are sorted by net amount, highest first, so a row holding only returns sorts last.
        return lines.OrderByDescending(u => u.Amount).ToList();
    }
}
