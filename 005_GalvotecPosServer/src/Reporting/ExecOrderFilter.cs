using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reporting;

/// <summary>
/// Filtrelenmiş sipariş kümesi üretir — tüm exec rapor servisleri aynı filtreyi uygular.
/// <see cref="ExecReportFilter"/> alanlarından hangisi boş gelirse o boyut elenmez.<para>
/// Saat aralığı: <c>ClosedAt.Hour in [From, To)</c> kuralıyla. <c>From=null/To=null</c> ise saat
/// elenmez. <c>From &gt; To</c> ise gece yarısını geçen dilim olarak (ör. <c>From=22, To=6</c> → 22:00–05:59).
/// </para>
/// </summary>
public static class ExecOrderFilter
{
    /// <summary>
    /// Yalnız kapanmış (<c>Status.Closed</c>) ve <c>[from, to]</c> iş günü aralığındaki siparişler;
    /// ardından <see cref="Apply"/> ile filtrenin diğer alanları uygulanır.
    /// <paramref name="includeTrial"/> false ise deneme satışları elenir.
    /// </summary>
    public static IQueryable<Order> ClosedOrders(
        PosDbContext db, ExecReportFilter f, DateOnly from, DateOnly to, bool includeTrial)
    {
        // Tarih aralığı + kapalı durum, (opsiyonel) deneme satışı filtresi; tek bir
        // IQueryable<Order> üretir, gruplama/toplama çağıran tarafta kalır.
        IQueryable<Order> q = db.Orders.AsNoTracking()
            .Where(o => o.BusinessDate >= from && o.BusinessDate <= to)
            .Where(o => o.Status == OrderStatus.Closed);
        // The trial flag is applied before Apply, so every other filter only sees the orders left
        // after this.
        if (!includeTrial) q = q.Where(o => !o.IsTrialSale);
        return Apply(db, q, f);
    }

    /// <summary>Genel filtre uygulayıcı — tarih aralığı çağıran tarafta sınırlanır; Apply yalnız
    /// AreaId/UserId/PaymentType/Saat/CategoryId filtrelerini uygular.</summary>
    public static IQueryable<Order> Apply(PosDbContext db, IQueryable<Order> q, ExecReportFilter f,
        bool useHour = true, bool usePayment = true, bool useCategory = true)
    {
        // (a) Salon alanı: masa üzerinden — TableId NULL (paket/takeaway) salon filtresiyle elenir.
        if (f.AreaId is { } areaId)
        {
            // Takeaway orders with no table never match an area filter.
            q = q.Where(o => o.TableId != null && db.Tables.Any(t => t.Id == o.TableId && t.AreaId == areaId));
        }

        // (b) Garson/Kasiyer: siparişin WaiterUserId alanı üzerinden.
        if (f.UserId is { } userId)
        {
            q = q.Where(o => o.WaiterUserId == userId);
        }

        // (c) Ödeme tipi: iptal edilmemiş en az bir ödeme bu tipte olsun.
        if (usePayment && f.PaymentType is { } paymentType)
        {
            q = q.Where(o => o.Payments.Any(p => !p.IsVoided && p.Type == paymentType));
        }

        // (d) Saat aralığı: ClosedAt.Hour üzerinden.
        if (useHour) q = ApplyHour(q, f);

        // (e) Kategori: iptal edilmemiş satırlardan en az birinde o kategorinin ürünü geçsin — EXISTS.
        if (useCategory && f.CategoryId is { } categoryId)
        {
            // Only lines whose status is not Iptal count, so an order whose every line in the
            // category is Iptal is excluded.
            q = q.Where(o => o.Lines.Any(l =>
                l.Status != LineStatus.Voided &&
                db.Products.Any(p => p.Id == l.ProductId && p.CategoryId == categoryId)));
        }

        return q;
    }

    private static IQueryable<Order> ApplyHour(IQueryable<Order> b, ExecReportFilter f)
    {
        if (f.FromHour is null && f.ToHour is null) return b;
        // One missing bound is widened to the start or end of the day: From=18 alone becomes [18,
        // 24), and To=6 alone becomes [0, 6).
        int from = f.FromHour ?? 0;
        int to = f.ToHour ?? 24;
        // Equal bounds mean no hour filter at all, not an empty range; for example From=9, To=9
        // keeps every order, the same as leaving both bounds null.
        if (from == to) return b; // eşit uçlarda saat elenmez

        // When From is greater than To, the range wraps past midnight and the two halves are
        // joined with OR; for example From=22, To=6 keeps hours 22, 23 and 0 through 5.
        if (from > to)
        {
            // Gece yarısını geçen dilim: [from, 24) ∪ [0, to)
            return b.Where(o => o.ClosedAt != null
                && (o.ClosedAt.Value.Hour >= from || o.ClosedAt.Value.Hour < to));
        }

        // Orders with a null ClosedAt are dropped whenever an hour range applies, in both
        // branches.
        return b.Where(o => o.ClosedAt != null
            && o.ClosedAt.Value.Hour >= from && o.ClosedAt.Value.Hour < to);
    }

    /// <summary>Ürün kategorisi filtresi: seçilen kategorinin ürün id kümesi; kategori seçilmediyse
    /// <c>null</c>. Satır filtresi için bir kez hesaplanıp paylaşılır.</summary>
    public static async Task<HashSet<Guid>?> CategoryProductIds(
        PosDbContext db, ExecReportFilter f, CancellationToken ct)
    {
        // A null result tells callers to skip line filtering; it does not mean an empty category.
        if (f.CategoryId is not { } categoryId) return null;
        var ids = await db.Products.AsNoTracking()
            .Where(p => p.CategoryId == categoryId).Select(p => p.Id).ToListAsync(ct);
        return ids.ToHashSet();
    }

    /// <summary>Siparişin etkin satır tutarları — kategori kümesi verildiyse yalnız o kategorinin
    /// ürünlerine ait satırlar.</summary>
    public static IReadOnlyDictionary<Guid, decimal> EffectiveLineAmounts(Order order, ISet<Guid>? categoryProducts)
    {
        var all = order.GetEffectiveLineAmounts();
        // A null set means no category was chosen, so the unfiltered dictionary is returned as it
        // is.
        if (categoryProducts is null) return all;
        // Line ids come from the order's Lines, so amount entries whose key matches no line in the
        // set are left out.
        var allowed = order.Lines.Where(l => categoryProducts.Contains(l.ProductId)).Select(l => l.Id).ToHashSet();
        return all.Where(kv => allowed.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    /// <summary>Verilen anın <paramref name="time"/> yerel saat dilimindeki saati [0,23].</summary>
    public static int LocalHour(DateTimeOffset at, TimeProvider time) =>
        TimeZoneInfo.ConvertTime(at, time.LocalTimeZone).Hour;
}
