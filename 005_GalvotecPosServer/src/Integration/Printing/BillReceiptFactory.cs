using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.Templates;

namespace Galvotec.Pos.Server.Integration.Printing;

/// <summary>
/// Turns a persisted order into the bill receipt the print engine renders. Shared by every
/// caller that prints a bill, so the receipt comes out identical. Kept free of any client UI.
/// </summary>
public static class BillReceiptFactory
{
    /// <summary>Payment-line reference a captured deposit is booked under.</summary>
    public const string DepositReference = "Kapora";

    /// <summary>The bill's label for a deposit payment.</summary>
    public const string DepositLabel = "Kapora (avans)";

    /// <summary>Payment-line label for a bill's advance/reservation deposit.</summary>
    public const string DepositPaymentReference = "Kapora · rezervasyon";

    /// <summary>
    /// The account receipt for an open or settled order. The gross lines, the discount and
    /// service-charge lines, the per-rate VAT block when the printing settings ask for one, the
    /// applied payments and the pay-per-guest split when lines carry a guest number. The
    /// merchant's header/footer lines come from the restaurant settings.
    /// </summary>
    public static BillReceiptModel FromOrder(
        OrderDto order,
        RestaurantSettings restaurant,
        PrintingSettingsDto printing,
        DateTimeOffset now,
        string? watermark,
        string title,
        decimal pendingDeposit = 0m)
    {
        // Cancelled lines are dropped once here, so the printed items and the guest split come
        // from the same set of lines.
        var lines = order.Lines.Where(l => l.Status != LineStatus.Voided).ToList();

        // The unit price shown includes every modifier's price delta. The line total is taken as
        // the order stored it, not recomputed from quantity and unit price.
        return new BillReceiptModel
        {
            BusinessName = restaurant.RestaurantName,
            BusinessLines = SplitLines(restaurant.ReceiptHeader),
            TableName = order.TableName,
            CheckNo = order.OrderNo.ToString(),
            WaiterName = order.WaiterName,
            GuestCount = order.GuestCount,
            PrintedAt = now,
            Lines = lines.Select(l => new BillLine
            {
                Name = l.PortionName is { Length: > 0 } portion ? $"{l.ProductName} · {portion}" : l.ProductName,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice + l.Modifiers.Sum(m => m.PriceDelta),
                Total = l.TotalAmount,
                Modifiers = l.Modifiers.Select(m => m.Name).Concat(TimeChargeParts(l, now)).ToList(),
                IsComplimentary = l.IsComplimentary
            }).ToList(),
            Discounts = order.DiscountAmount > 0m
                ? [new AmountLine("İndirim", order.DiscountAmount)]
                : [],
            ServiceCharge = order.ServiceChargeAmount > 0m
                ? new AmountLine("Servis ücreti", order.ServiceChargeAmount)
                : null,
            Total = order.TotalAmount,
            VatBreakdown = printing.BillShowsVat
                ? order.TaxBreakdown.Select(t => new VatLine(t.RatePercent, t.NetAmount, t.TaxAmount)).ToList()
                : [],
            Payments = [
                ..order.Payments.Where(p => !p.IsVoided).Select(p => new AmountLine(PaymentLabel(p), p.Amount)),
                ..pendingDeposit > 0m
                    ? new[] { new AmountLine(DepositLabel, DepositMath.PendingOnBill(pendingDeposit, order.Balance)) }
                    : []
            ],
            SplitParts = GuestParts(lines, order.TotalAmount),
            FooterLines = SplitLines(restaurant.ReceiptFooter),
            Title = title,
            Watermark = watermark
        };
    }

    /// <summary>
    /// Applies the cashier's payment-receipt settings onto a bill model: the sales logo, the
    /// thank-you note, the Wi-Fi details, whether the per-person amount shows next to a split
    /// total, and the loyalty and Google-review QR codes. The loyalty code only shows when
    /// loyalty is enabled and the settings ask for it.
    /// </summary>
    public static BillReceiptModel Apply(
        BillReceiptModel model, BillReceiptSettingsDto s,
        bool loyaltyEnabled, string? loyaltyBaseUrl) => model with
    {
        Logo = s.HasLogo ? MonoBitmap.TryFromBase64(s.LogoWidth, s.LogoHeight, s.LogoData) : null,
        ThankYouNote = Trimmed(s.ThankYouNote),
        WifiName = Trimmed(s.WifiName),
        WifiPassword = Trimmed(s.WifiName) is not null ? Trimmed(s.WifiPassword) : null,
        ShowPerPerson = s.ShowPerPerson,
        LoyaltyQrData = loyaltyEnabled && s.ShowLoyaltyQr
            ? Trimmed(s.LoyaltyQrUrl) ?? Trimmed(loyaltyBaseUrl)
            : null,
        ReviewQrData = Trimmed(s.GoogleReviewUrl)
    };

    /// <summary>
    /// Per-guest shares for pay-per-guest bills. Lines without a guest number form a shared
    /// part listed last. The total is split in proportion to each part's lines and the final
    /// part absorbs any rounding so the split always sums to the receipt total. Empty when
    /// fewer than two distinct guests appear.
    /// </summary>
    public static IReadOnlyList<AmountLine> GuestParts(IReadOnlyList<OrderLineDto> lines, decimal total)
    {
        // Only positive guest numbers count here, so a bill where all items sit in the shared part
        // plus a single guest prints no split.
        if (lines.Where(l => l.GuestNo is > 0).Select(l => l.GuestNo!.Value).Distinct().Count() < 2)
        {
            return [];
        }

        // Lines with no guest number, or a guest number of zero or less, share the null key, which
        // sorts after every real guest so the shared part is listed last. Parts whose lines sum to
        // zero or less are dropped, for example a guest with only complimentary lines.
        var groups = lines
            .GroupBy(l => l.GuestNo is > 0 ? l.GuestNo : null)
            .OrderBy(g => g.Key ?? int.MaxValue)
            .Select(g => (Label: g.Key is { } guest ? $"Kişi {guest}" : "Paylaşılan", Amount: g.Sum(l => l.TotalAmount)))
            .Where(g => g.Amount > 0m)
            .ToList();
        var basis = groups.Sum(g => g.Amount);
        // A single guest's items may all total zero, so fewer than two parts can remain even after
        // the distinct-guest check; the split is then left out. A zero basis would also make the
        // proportional division fail.
        if (basis <= 0m || groups.Count < 2)
        {
            return [];
        }

        // Running sum of the shares already assigned, which the last part subtracts from the
        // total.
        var parts = new List<AmountLine>();
        decimal assigned = 0m;
        for (int index = 0; index < groups.Count; index++)
        {
            // Each earlier share is rounded to cents and the last takes the rest, so the parts
            // always sum to the receipt total. Example: total 100.00 over three equal groups gives
            // 33.33, 33.33 and 33.34.
            decimal share = index == groups.Count - 1
                ? total - assigned
                : decimal.Round(total * groups[index].Amount / basis, 2, MidpointRounding.AwayFromZero);
            assigned += share;
            parts.Add(new AmountLine(groups[index].Label, share));
        }

        return parts;
    }

    /// <summary>A representative bill for the payment-receipt settings preview.</summary>
    public static BillReceiptModel Sample(RestaurantSettings restaurant, bool showVat, DateTimeOffset now) => new()
    {
        BusinessName = restaurant.RestaurantName,
        BusinessLines = SplitLines(restaurant.ReceiptHeader),
        TableName = "Masa 4",
        CheckNo = "2056",
        WaiterName = "Ahmet",
        GuestCount = 4,
        PrintedAt = now,
        Lines =
        [
            new BillLine { Name = "Izgara levrek", Quantity = 2, UnitPrice = 380m, Modifiers = ["Ilave patates (Kucuk)"] },
            new BillLine { Name = "Cobansalatasi", Quantity = 1, UnitPrice = 420m },
            new BillLine { Name = "Kola", Quantity = 4, UnitPrice = 40m },
            new BillLine { Name = "Mevsim salatasi", Quantity = 1, UnitPrice = 180m, IsComplimentary = true }
        ],
        Total = 1_340m,
        VatBreakdown = showVat ? [new VatLine(10m, 1_218.18m, 121.82m)] : [],
        Payments = [new AmountLine(DepositLabel, 300m)],
        SplitParts = [new AmountLine("Kişi 1", 420m), new AmountLine("Kişi 2", 460m), new AmountLine("Paylaşılan", 460m)],
        FooterLines = SplitLines(restaurant.ReceiptFooter)
    };

    /// <summary>The bill's label for an applied payment: deposit, meal card with its type, or the tender name.</summary>
    public static string PaymentLabel(PaymentDto p) => p.IsDeposit
        ? DepositLabel
        : p.Type == PaymentType.MealCard && p.MealCardType is { } card
            ? $"Yemek Karti ({card})"
            : PrintGateway.PaymentTypeName(p.Type);

    /// <summary>
    /// Builds the timed-charge line shown under an item: start and end clock times plus the time
    /// used. It yields nothing for lines with no timed charge.
    /// </summary>
    internal static IEnumerable<string> TimeChargeParts(OrderLineDto l, DateTimeOffset now)
    {
        var tc = l.TimeCharge;
        if (tc is null)
        {
            yield break;
        }

        // Partial minutes are floored, so 59.9 minutes prints as 59dk and 125 minutes prints as 2s
        // 05dk.
        var used = tc.Used(now);
        var whole = (int)Math.Floor(used.TotalMinutes);
        var clock = whole >= 60 ? $"{whole / 60}s {whole % 60:00}dk" : $"{whole}dk";
        // The end time shown falls back from stop to pause to the print time, so a running charge
        // reads up to the moment of printing.
        var end = tc.StoppedAt ?? tc.PausedAt ?? now;
        yield return $"{tc.StartedAt.ToLocalTime():HH:mm}-{end.ToLocalTime():HH:mm} · {clock}";
    }

    /// <summary>
    /// Splits multi-line template text (header, footer, sales-page messages) into renderable
    /// lines. Blank entries are dropped and each line is trimmed, so a sloppy template never
    /// prints stray empty rows.
    /// </summary>
    public static IReadOnlyList<string> SplitLines(string? text) => string.IsNullOrWhiteSpace(text)
        ? []
        : text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Treats blank or whitespace-only text the same as null, so optional settings print nothing
    /// rather than an empty row.
    /// </summary>
    private static string? Trimmed(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
