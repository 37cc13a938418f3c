using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Views.Reports.Controls;

namespace Galvotec.Pos.Desktop.ViewModels.Reports;

/// <summary>
/// Ödeme dağılımının halkanın dilimlerine çevrilmesi (Yönetici Paneli ve
/// Nakit-Pos sekmeleri).
/// </summary>
public static class PaymentDonut
{
    /// <summary>Halkada en çok beş dilim; fazlası dört dilim ve "Diğer" olarak gösterilir.</summary>
    public const int MaxSlices = 5;

    /// <summary>
    /// Zero and negative amounts are dropped before ranking, so every percentage is a share of the
    /// positive amounts only and can differ from Total.
    /// </summary>
    public static IReadOnlyList<DonutSlice> Build(IReadOnlyList<PaymentShareDto> payments, Func<decimal, string> money)
    {
        var ordered = payments.Where(p => p.Amount > 0).OrderByDescending(p => p.Amount).ToList();
        if (ordered.Count == 0) return Array.Empty<DonutSlice>();
        var total = ordered.Sum(p => p.Amount);
        // Five or fewer keep all slices; six or more keep the top four and fold the rest into
        // "Diğer", so the ring never shows more than five slices.
        var named = ordered.Count <= MaxSlices ? ordered : ordered.Take(4).ToList();
        var rest = ordered.Skip(named.Count).ToList();

        // Asla iki aynı renk: dilimin gerçek türü önce yerleştirilir, geri kalanlar
        // (tür → renk bire-bir belirsiz olduğunda) paletteki kalan renkleri alır.
        var tones = Tones(named.Select(p => p.Type).ToList());

        var slices = named.Select((p, i) => new DonutSlice(
            ExecReportTexts.PaymentName(p.Type, p.MealCardType),
            p.Amount, money(p.Amount),
            Share(p.Amount, total), tones[i])).ToList();

        if (rest.Count > 0)
        {
            var otherAmount = rest.Sum(p => p.Amount);
            slices.Add(new DonutSlice("Diğer", otherAmount, money(otherAmount),
                Share(otherAmount, total), DonutTone.Other));
        }
        return slices;
    }

    /// <summary>Raporun gerçek toplamı.</summary>
    public static decimal Total(IReadOnlyList<PaymentShareDto> payments) =>
        payments.Sum(p => p.Amount);

    /// <summary>
    /// Rounded to one decimal, so the shares may not add up to exactly 100; for example 1/3 of 90
    /// gives 33.3. A zero total yields 0 instead of dividing by zero.
    /// </summary>
    private static string Share(decimal amount, decimal total) =>
        ExecTabBase.P(total <= 0 ? 0 : Math.Round(amount / total * 100m, 1));

    private static readonly DonutTone[] Palette =
    {
        DonutTone.Card, DonutTone.Cash, DonutTone.Meal, DonutTone.Account,
    };

    /// <summary>
    /// Her dilime farklı bir ton. Önce her dilim kendi türünün sabit rengini alır;
    /// bu çakışırsa (PaymentType → renk bire-bir değil) geri kalanlara paletin
    /// kalan renkleri verilir — iki dilim aynı renge boyanmasın.
    /// </summary>
    private static DonutTone[] Tones(IReadOnlyList<PaymentType> types)
    {
        // First pass: a slice takes its type's fixed tone only if no earlier, larger slice claimed
        // it, so the biggest slice of a type keeps the natural colour.
        var tones = new DonutTone?[types.Count];
        var used = new HashSet<DonutTone>();
        for (var i = 0; i < types.Count; i++)
        {
            var type = types[i] switch
            {
                PaymentType.Cash => DonutTone.Cash,
                PaymentType.CreditCard => DonutTone.Card,
                PaymentType.MealCard => DonutTone.Meal,
                PaymentType.OnAccount => DonutTone.Account,
                _ => (DonutTone?)null,
            };
            if (type is { } t && used.Add(t))
                tones[i] = t;
        }
        // Second pass: slices that are unmapped or clashing take the first palette tone still
        // unused, in palette order.
        for (var i = 0; i < types.Count; i++)
        {
            if (tones[i] is not null) continue;
            var free = Palette.Cast<DonutTone?>().FirstOrDefault(t => !used.Contains(t!.Value));
            // Palet tükenirse Other verilir.
            tones[i] = free ?? DonutTone.Other;
            if (free is { } f) used.Add(f);
        }
        // Every entry is set by one of the two passes, so the null-forgiving unwrap cannot fail.
        return tones.Select(t => t!.Value).ToArray();
    }
}
