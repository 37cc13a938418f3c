using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Pos;

namespace Galvotec.Pos.Delivery.Rules;

/// <summary>Otomatik kabul kararı için anlık durum.</summary>
public sealed record AutoAcceptContext(bool StoreOpen, int ActiveOrderCount, TimeOnly LocalTime, DateTimeOffset UtcNow, ZoneCheckResult? ZoneCheck = null);

/// <summary>
/// Every failing check adds a reason instead of stopping early. An order is accepted only when no
/// reason remains.
/// </summary>
public sealed class AutoAcceptPolicy
{
    /// <summary>Kapalıysa her sipariş elle onaylanır.</summary>
    public bool Enabled { get; set; }

    /// <summary>Boşsa bütün kanallarda otomatiktir; doluysa yalnız listelenenler.</summary>
    public HashSet<DeliveryChannelKind> Channels { get; set; } = [];

    /// <summary>Bu tutarın üzerindeki sipariş otomatik alınmaz.</summary>
    public decimal? MaxOrderTotal { get; set; } = 2000;

    /// <summary>Eşleşmeyen ürün/seçenek varsa otomatik alınmaz.</summary>
    public bool RequireAllItemsMapped { get; set; } = true;

    /// <summary>Kapalıysa online ödenmemiş siparişler otomatik alınmaz.</summary>
    public bool AllowCashOnDelivery { get; set; } = true;

    /// <summary>Kapalıysa ileri tarihli siparişler otomatik alınmaz.</summary>
    public bool AllowScheduledOrders { get; set; }

    /// <summary>Test siparişleri asla otomatik alınmaz (gerçekten sipariş yaratılmasın diye).</summary>
    public bool NeverAcceptTestOrders { get; set; } = true;

    /// <summary>Yoğunluk sınırı; açık sipariş sayısı buna ulaşırsa otomatik alınmaz (null ise sınırsız).</summary>
    public int? MaxActiveOrders { get; set; } = 15;

    /// <summary>Hazırlama süresi — kalem sayısı arttıkça uzar.</summary>
    public int DefaultPreparationMinutes { get; set; } = 20;
    public int ExtraMinutesPerLine { get; set; } = 2;
    public int MaxPreparationMinutes { get; set; } = 60;

    /// <summary>Otomatik alım için çalışma saatleri (null ise 24 saat açık sayılır).</summary>
    public TimeOnly? ActiveFrom { get; set; }
    public TimeOnly? ActiveTo { get; set; }

    public AutoAcceptDecision Evaluate(DeliveryOrder order, AutoAcceptContext ctx) {
        var reasons = new List<string>();
        if (!Enabled) reasons.Add("Otomatik kabul kapalı.");
        if (Channels.Count > 0 && !Channels.Contains(order.Channel)) reasons.Add(order.Channel + " otomatik kabul listesinde değil.");
        if (!ctx.StoreOpen) reasons.Add("Restoran kapalı.");
        if (order.Status != DeliveryOrderStatus.Received) reasons.Add("Sipariş durumu " + order.Status + ".");
        if (NeverAcceptTestOrders && order.IsTest) reasons.Add("Test siparişi.");
        // A total exactly equal to the maximum still passes.
        if (MaxOrderTotal is { } max && order.Totals.Total > max) reasons.Add($"Tutar {order.Totals.Total:0.00} > {max:0.00}.");
        if (RequireAllItemsMapped && !order.AllLinesMapped) reasons.Add("Eşleşmeyen ürün/seçenek var.");
        // Any payment kind other than OnlinePaid is treated as cash on delivery here.
        if (!AllowCashOnDelivery && order.Payment.Kind != PaymentKind.OnlinePaid) reasons.Add("Kapıda ödeme elle onaylanır.");
        // An unrecognized payment always needs manual approval, whatever AllowCashOnDelivery says.
        if (order.Payment.Unrecognized) reasons.Add("Ödeme türü tanınmadı; elle onaylanır.");
        if (!AllowScheduledOrders && order.IsScheduled) reasons.Add("İleri tarihli sipariş.");
        // Reaching the limit already blocks: 15 active orders against a limit of 15 fails.
        if (MaxActiveOrders is { } limit && ctx.ActiveOrderCount >= limit) reasons.Add($"Açık sipariş sayısı {ctx.ActiveOrderCount} ≥ {limit}.");
        if (ctx.ZoneCheck is { } zoneCheck)
        {
            // The zone minimum is checked only inside the zone. Without a zone check, both checks
            // are skipped.
            if (!zoneCheck.InZone) reasons.Add("Adres teslimat bölgesi dışında.");
            else if (!zoneCheck.MeetsMinimum) reasons.Add("Bölge minimum tutarının altında (" + zoneCheck.Shortfall.ToString("0.00") + " TL eksik).");
        }
        // The hours apply only when both bounds are set.
        if (ActiveFrom is { } from && ActiveTo is { } to && !InWindow(ctx.LocalTime, from, to)) reasons.Add("Otomatik kabul saat aralığı dışında.");
        if (order.AcceptBy is { } by && by <= ctx.UtcNow) reasons.Add("Kabul süresi dolmuş.");

        // This is 20 minutes plus 2 per line after the first, capped at 60: 6 lines give 30, 25
        // lines give 68, which becomes 60. It is computed even for rejected orders.
        int minutes = Math.Min(MaxPreparationMinutes, DefaultPreparationMinutes + Math.Max(0, order.Lines.Count - 1) * ExtraMinutesPerLine);
        return new AutoAcceptDecision(reasons.Count == 0, minutes, reasons);
    }

    /// <summary>
    /// From is inclusive and to is exclusive. When from &gt; to, the window wraps midnight: 22:00
    /// to 02:00 includes 23:30 and 01:00. Equal bounds match no time.
    /// </summary>
    private static bool InWindow(TimeOnly now, TimeOnly from, TimeOnly to)
        => from <= to ? now >= from && now < to : now >= from || now < to;
}
