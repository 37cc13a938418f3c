using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Core.Orders;
using System.Linq.Expressions;

namespace Galvotec.Pos.Server.Insights
{
    /// <summary>
    /// İÇGÖRÜ ANLIK GÖRÜNTÜSÜ ÜRETİCİ (InsightsSnapshotBuilder)
    /// Bu sınıf, Galvotec POS sisteminin yönetici paneli ve raporlama ekranı için gereken
    /// metrikleri ve personel istatistiklerini toplar.
    /// </summary>
    public sealed partial class InsightsSnapshotBuilder
    {
        /// <summary>
        /// PERSONEL ÖZETİ (StaffTotals)
        /// Belirli bir iş günü (day) filtresi baz alınarak; deneme modu (trial sale) siparişleri dahil/hariç edilip,
        /// iptal, ikram ve indirim içeren satırlar ile sipariş indirimleri toplanır ve personel bazında özetlenir.
        /// </summary>
        public async Task<Dictionary<Guid, InsightsStaffExtra>> StaffTotals(DateOnly day, bool excludeTrial, CancellationToken ct)
        {
            // The order query stays an unexecuted IQueryable, so both queries below filter the
            // same day and trial rule in the database; with excludeTrial false every order of the
            // day is kept.
            var orders = _db.Orders.AsNoTracking()
                .Where(o => o.BusinessDate == day && (!excludeTrial || !o.IsTrialSale));

            // Voided lines count whatever state their order is in, but complimentary or discounted
            // lines count only on closed orders, so open orders add no comp or discount figures.
            var lines = await _db.OrderLines.AsNoTracking()
                .Join(orders, l => l.OrderId, o => o.Id, (l, o) => new { l, o })
                .Where(x => x.l.Status == LineStatus.Voided
                    || (x.o.Status == OrderStatus.Closed && (x.l.IsComplimentary || x.l.DiscountAmount != 0m)))
                .Select(x => new InsightsLineFact(
                    x.o.Id,
                    x.o.Status == OrderStatus.Closed,
                    x.o.WaiterUserId,
                    x.l.Status == LineStatus.Voided,
                    x.l.IsComplimentary,
                    x.l.CompByUserId,
                    x.l.DiscountByUserId,
                    x.l.VoidedByUserId,
                    x.l.VoidApprovedByUserId,
                    x.l.GrossAmount,
                    x.l.DiscountAmount,
                    x.l.PromotionDiscountAmount))
                .ToListAsync(ct);

            // Order-level discounts are read separately from line discounts, so one closed order
            // can contribute both kinds; orders with zero discount are skipped.
            var orderDiscounts = await orders
                .Where(o => o.Status == OrderStatus.Closed && o.DiscountAmount != 0m)
                .Select(o => new InsightsOrderDiscountFact(
                    o.WaiterUserId,
                    o.DiscountByUserId,
                    o.DiscountAmount,
                    o.PromotionDiscountAmount))
                .ToListAsync(ct);

            return InsightsExtras.StaffTotals(lines, orderDiscounts);
        }
    }

}
