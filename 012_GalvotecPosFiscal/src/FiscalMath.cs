/*
 * Works out receipt amounts from fiscal lines. Each line's gross is quantity times unit price, and
 * any line discount is taken off it. The net amounts are then summed per VAT rate and department
 * pair. A receipt discount is spread over these groups in proportion to their amounts, and VAT is
 * taken out of each VAT-inclusive group total. Payments are summed by type and label to give the
 * paid amount and the change. Every money step goes through Round, so intermediate values stay at
 * cents.
 */
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal;

/// <summary>Satır, indirim, KDV ve ödeme toplamlarını hesaplar.</summary>
public static class FiscalMath
{
    public static decimal Round(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    public static string FitName(string name, int max)
    {
        if (name.Length <= max) return name;
        // A trailing " (... pay)" suffix is kept when the name is cut. For example, "Elma Suyu
        // Kutusu (3 pay)" with max 15 gives head 7 and becomes "Elma Su (3 pay)". If fewer than 4
        // characters would stay before the suffix, the name is cut plainly at max.
        var i = name.LastIndexOf(" (", StringComparison.Ordinal);
        if (i > 0 && name.EndsWith(" pay)", StringComparison.Ordinal))
        {
            var suffix = name[i..];
            var head = max - suffix.Length;
            if (head >= 4)
                return name[..head].TrimEnd() + suffix;
        }
        return name[..max];
    }

    public static decimal LineGross(FiscalLine line) => Round(line.Quantity * line.UnitPrice);

    public static decimal AdjustmentAmount(decimal baseAmount, FiscalAdjustment? adjustment)
    {
        // A null adjustment or a non-positive base gives no discount.
        if (adjustment is null || baseAmount <= 0) return 0m;
        var raw = adjustment.Kind == FiscalAdjustmentKind.Percent
            ? Round(baseAmount * adjustment.Value / 100m)
            : Round(adjustment.Value);
        // The discount can never go below zero or above the base. A fixed 250 on a base of 200
        // gives 200, and a negative value gives 0.
        return Math.Clamp(raw, 0m, baseAmount);
    }

    /// <summary>Satır indirimi düşülmüş brüt tutar.</summary>
    public static decimal LineNet(FiscalLine line)
    {
        var gross = LineGross(line);
        return gross - AdjustmentAmount(gross, line.Discount);
    }

    /// <summary>
    /// VAT is taken out of an amount that already includes it. For example, 120 at 20% gives 120 *
    /// 20 / 120 = 20.00.
    /// </summary>
    public static decimal VatOfGross(decimal grossAmount, decimal ratePercent)
        => ratePercent <= 0 ? 0m : Round(grossAmount * ratePercent / (100m + ratePercent));

    /// <summary>
    /// Satırlardan fiş toplamı, KDV dökümü, ödeme toplamı ve para üstü.
    /// KDV her oran ve departman grubu için ayrı hesaplanır.
    /// </summary>
    public static FiscalTotals ComputeTotals(
        System.Collections.Generic.IEnumerable<(FiscalLine Line, int? Department)> lines,
        FiscalAdjustment? receiptDiscount,
        System.Collections.Generic.IEnumerable<FiscalPayment>? payments = null)
    {
        var groups = new System.Collections.Generic.List<(decimal Rate, int? Dept, decimal Gross)>();
        decimal lineDiscount = 0;
        foreach (var (line, dept) in lines)
        {
            var gross = LineGross(line);
            var adjustment = AdjustmentAmount(gross, line.Discount);
            var net = gross - adjustment;
            lineDiscount += gross - net;
            // Lines are grouped only when both the VAT rate and the department (including null)
            // match exactly.
            var i = groups.FindIndex(g => g.Rate == line.VatRate && g.Dept == dept);
            if (i < 0)
                groups.Add((line.VatRate, dept, net));
            else
                groups[i] = (groups[i].Rate, groups[i].Dept, groups[i].Gross + net);
        }

        var grossTotal = groups.Sum(g => g.Gross);
        var discount = AdjustmentAmount(grossTotal, receiptDiscount);
        // Skipped when there is no discount, which also avoids dividing by a zero total.
        if (discount > 0 && grossTotal > 0)
        {
            // Fiş iskontosu gruplara brüt tutarlarıyla orantılı dağıtılır;
            // yuvarlama farkı en büyük gruba eklenir.
            var shares = new decimal[groups.Count];
            decimal shared = 0;
            for (int i = 0; i < groups.Count; i++)
            {
                shares[i] = Round(discount * groups[i].Gross / grossTotal);
                shared += shares[i];
            }

            // MaxBy returns the first group among ties. For example, three groups of 10 with a
            // discount of 10 each get 3.33, and the leftover 0.01 goes to the first group, making
            // its share 3.34.
            var largest = groups.Select((g, i) => (g.Gross, i)).MaxBy(x => x.Gross).i;
            shares[largest] += discount - shared;
            for (int i = 0; i < groups.Count; i++) groups[i] = (groups[i].Rate, groups[i].Dept, groups[i].Gross - shares[i]);
        }

        var vat = groups
            .OrderBy(g => g.Rate).ThenBy(g => g.Dept)
            .Select(g => new VatTotal(g.Rate, g.Dept, g.Gross, VatOfGross(g.Gross, g.Rate)))
            .ToList();
        // The total already reflects both line and receipt discounts, because it sums the adjusted
        // group amounts.
        var total = vat.Sum(b => b.GrossAmount);

        var paymentTotals = new System.Collections.Generic.List<PaymentTotal>();
        decimal paid = 0;
        if (payments is not null)
            foreach (var p in payments)
            {
                paid += p.Amount;
                // Payments with the same type and label are merged into one entry, while paid
                // counts every payment.
                var i = paymentTotals.FindIndex(x => x.Type == p.Type && x.Label == p.Label);
                if (i < 0) paymentTotals.Add(new PaymentTotal(p.Type, p.Label, p.Amount));
                else paymentTotals[i] = paymentTotals[i] with { Amount = paymentTotals[i].Amount + p.Amount };
            }

        return new FiscalTotals
        {
            Total = total,
            DiscountTotal = lineDiscount + discount,
            // Toplam KDV, dökümdeki KDV tutarlarının toplamıdır.
            VatTotal = vat.Sum(b => b.VatAmount),
            VatBreakdown = vat,
            Payments = paymentTotals,
            Paid = paid,
            // Geri üstü, toplam ödemeden faturalanan tutarı düşer; ödenmemiş kısım negatif çıkmaz.
            Change = Math.Max(0, paid - total),
        };
    }
}
