/*
 * Converts an order into the fiscal receipt model sent to the cash register. When a part payment
 * is pending, the receipt covers only that part's share lines and that payment. When the order has
 * fiscal shares, it covers the remainder share with the receipt payments. In every other case it
 * is built from the active lines, with one receipt-level discount or per-VAT service charge lines.
 * The public overload can then mark weighed products' lines with the KG unit by matching names.
 * Payments are ordered so that cash comes last, and each is converted to its fiscal payment type.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Server.Promotions;

namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>Servertarafı sipariş → POS.Fiscal aktarım modeli.</summary>
public static class FiscalReceiptMapper
{
    /// <summary>Ağırlıkla satılan ürünün birimi.</summary>
    public const string WeighedUnit = "KG";

    /// <summary>
    /// Ağırlıkla satılan ürün kalemlerini yazarkasaya <see cref="WeighedUnit"/> (KG) olarak
    /// gönderir; diğer kalemler değişmez. <c>Quantity</c>/<c>UnitPrice</c> aynen iletilir,
    /// yalnız <c>Unit</c> işaretlenir.
    /// </summary>
    /// <param name="weighedProductIds">KG olarak işaretlenmesi istenen ürünlerin Id'leri;
    /// null/boş ise kalemler olduğu gibi döner.</param>
    /// <summary>The receipt as a preview shows it: no cashier login asked of the device and no weighed lines.</summary>
    public static FiscalReceipt Map(Order order) => Map(order, false);

    public static FiscalReceipt Map(Order order, bool requireCashier,
        IReadOnlySet<Guid>? weighedProductIds = null)
    {
        // With two arguments this resolves to the private overload, which builds the unmarked
        // receipt.
        var receipt = Map(order, requireCashier);
        if (weighedProductIds is not { Count: > 0 })
            return receipt;

        // Ağırlıkla satılan kalemlerin (en fazla 40 karakterlik) adıyla birebir eşleşen
        // fiş satırları KG'ye çevrilir; aynı ad birden çok satırda varsa hepsi çevrilir.
        var weighedNames = order.ActiveLines
            .Where(l => weighedProductIds.Contains(l.ProductId))
            .Select(l =>
            {
                var portion = l.PortionName;
                // Builds and clips the name exactly as the line mapping does, so the strings can
                // match receipt lines by equality.
                var n = portion is { Length: > 0 } ? $"{l.ProductName} ({portion}" : l.ProductName;
                return n.Length > 40 ? n[..40] : n;
            })
            .ToHashSet();

        return receipt with
        {
            Lines = receipt.Lines
                .Select(x => weighedNames.Contains(x.Name) ? x with { Unit = WeighedUnit } : x)
                .ToList()
        };
    }

    /// <summary>
    /// A pending part payment takes precedence over fiscal shares, and both take precedence over
    /// the full-order receipt.
    /// </summary>
    private static FiscalReceipt Map(Order order, bool requireCashier)
    {
        var pendingPart = order.PendingPartPayment;
        if (pendingPart is not null)
            return Map(order, pendingPart.ShareLines, [pendingPart], pendingPart.Id.ToString(), requireCashier);
        if (order.HasFiscalShares)
            return Map(order, order.RemainderShare(), order.ReceiptPayments(), order.Id.ToString(), requireCashier);

        var lines = new List<FiscalLine>();
        // Complimentary lines are skipped. Zero-total lines stay only when they carry promotion
        // gift quantity. The price passed on includes modifiers.
        foreach (var l in order.ActiveLines.Where(l => !l.IsComplimentary && (l.TotalAmount > 0 || l.PromotionGiftQuantity > 0)).OrderBy(l => l.LineNo))
        {
            var portion = l.PortionName;
            var baseName = portion is { Length: > 0 } ? $"{l.ProductName} ({portion}" : l.ProductName;
            var clipped = baseName.Length > 40 ? baseName[..40] : baseName;
            lines.AddRange(PromotionReceiptLines.For(l, clipped, l.UnitPrice + l.ModifiersTotal));
        }

        FiscalAdjustment? receiptDiscount = null;
        // Example: a service charge of 10 and a discount of 25 give -15, printed as a 15 receipt
        // discount. With no discount the value is +10, which is spread into service charge lines.
        var adjustment = order.ServiceChargeAmount - order.DiscountAmount; // iskonto negatif, hizmet bedeli pozitif
        if (adjustment < 0)
            // "İndirim" değil promosyon etiketi.
            receiptDiscount = FiscalAdjustment.Amount(-adjustment, PromotionReceiptLines.ReceiptDiscountLabel(order));
        else if (adjustment > 0)
        {
            // A group's service charge share is its effective amount minus its line totals.
            // Example: lines at 10% VAT totalling 50, with an effective total of 55, add a "Hizmet
            // Bedeli" line of 5 at 10%.
            var effective = order.GetEffectiveLineAmounts();
            foreach (var g in order.ActiveLines
                .Where(l => l.TotalAmount > 0)
                .GroupBy(l => l.TaxRatePercent)
                .OrderBy(g => g.Key))
            {
                var share = g.Sum(l => effective[l.Id] - l.TotalAmount);
                if (share > 0)
                    lines.Add(new FiscalLine
                    {
                        Name = "Hizmet Bedeli", Quantity = 1, UnitPrice = share, VatRate = g.Key
                    });
            }
        }

        var payments = OrderedPayments(order).Select(ToFiscal).ToList();
        return new FiscalReceipt
        {
            ReferenceId = order.Id.ToString(),
            SaleKey = order.CurrentFiscalSaleKey,
            CashierId = requireCashier ? "1" : null,
            Lines = lines,
            ReceiptDiscount = receiptDiscount,
            Payments = payments,
            FooterLines = [$"Sipariş No: {order.OrderNo}"],
            Currency = order.Currency
        };
    }

    private static FiscalReceipt Map(Order order, IReadOnlyList<FiscalShareLine> shares, IReadOnlyList<Core.Orders.Payment> payments, string referenceId, bool requireCashier)
    {
        // The Turkish culture gives a comma decimal separator and a dot group separator in the
        // quantity note, such as "1,5" or "1.000".
        var turkish = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        var lines = new List<FiscalLine>();
        // Shares with a zero or negative amount are dropped, as are shares whose line is not on
        // the order.
        foreach (var share in shares.Where(s => s.Amount > 0))
        {
            var line = order.Lines.FirstOrDefault(x => x.Id == share.LineId);
            if (line is null) continue;
            var portion = line.PortionName;
            var baseName = portion is { Length: > 0 } ? $"{line.ProductName} ({portion}" : line.ProductName;

            // Example: quantity 3 with amount 30 gives a unit price of 10, and 10 × 3 = 30, so a
            // 3-quantity line is printed. Amount 10 with quantity 3 rounds to 3.33, and 9.99 ≠ 10,
            // so the note form is used instead.
            var wholeUnits = share.Quantity == decimal.Truncate(share.Quantity) && share.Quantity >= 1;
            var unit = wholeUnits ? decimal.Round(share.Amount / share.Quantity, 2, MidpointRounding.AwayFromZero) : 0m;

            // Birim fiyat × adet tutarı tam veriyorsa adetli satır; aksi hâlde adet notlu tek satır.
            if (wholeUnits && unit * share.Quantity == share.Amount)
                lines.Add(new FiscalLine
                {
                    Name = Clip(baseName, 40),
                    Quantity = share.Quantity,
                    UnitPrice = unit,
                    VatRate = line.TaxRatePercent
                });
            else
            {
                // The note's length is taken out of the 40-character name budget, although Clip
                // still keeps at least 8 name characters.
                var qtyNote = $" ×{share.Quantity.ToString("#,0.##", turkish)} adet";
                lines.Add(new FiscalLine
                {
                    Name = Clip(baseName, 40 - qtyNote.Length) + qtyNote,
                    Quantity = 1,
                    UnitPrice = share.Amount,
                    VatRate = line.TaxRatePercent
                });
            }
        }

        return new FiscalReceipt
        {
            ReferenceId = referenceId,
            SaleKey = order.CurrentFiscalSaleKey,
            CashierId = requireCashier ? "1" : null,
            Lines = lines,
            Payments = OrderedPayments(payments).Select(ToFiscal).ToList(),
            FooterLines = Footer(order),
            Currency = order.Currency
        };
    }

    public static IReadOnlyList<string> Footer(Order order)
    {
        // Orders without part receipts get only the order number, matching the full-order footer.
        if (!order.HasPartReceipts)
            return [$"Sipariş No: {order.OrderNo}"];

        var receipts = order.ActivePayments
            .Where(p => p.OwnReceipt)
            .OrderBy(p => p.CreatedAt)
            .ToList();
        var pending = order.PendingPartPayment;
        // The slice number is the pending payment's 1-based position among own-receipt payments by
        // creation time. Example: with no pending payment and two earlier ones, the number is 3.
        // If the pending payment is absent from the list, IndexOf gives -1 and the number is 0.
        var totalReceipts = (pending is not null ? receipts.IndexOf(pending) + 1 : receipts.Count + 1);
        return [$"Sipariş No: {order.OrderNo}", $"Dilim {totalReceipts}"];
    }

    public static IReadOnlyList<Core.Orders.Payment> OrderedPayments(Order order)
        => OrderedPayments(order.ReceiptPayments());

    /// <summary>
    /// Types other than cash and card come first, then card, then cash, and payments of the same
    /// rank stay in creation order.
    /// </summary>
    public static IReadOnlyList<Core.Orders.Payment> OrderedPayments(IEnumerable<Core.Orders.Payment> payments)
        => payments
            .OrderBy(p => p.Type switch
            {
                PaymentType.Cash => 2,
                PaymentType.CreditCard => 1,
                _ => 0
            })
            .ThenBy(p => p.CreatedAt)
            .ToList();

    /// <summary>
    /// Cash sends the tendered amount when it is positive, otherwise the paid amount. On-account
    /// payments prefer the external transaction id as their reference.
    /// </summary>
    public static FiscalPayment ToFiscal(Core.Orders.Payment p) => p.Type switch
    {
        PaymentType.Cash => FiscalPayment.Cash(p.Tendered > 0 ? p.Tendered : p.Amount),
        PaymentType.CreditCard => FiscalPayment.Card(p.Amount),
        PaymentType.MealCard => FiscalPayment.MealCard(p.Amount, MealCardBrand(p.MealCardType)),
        PaymentType.AppBalance => FiscalPayment.Other(p.Amount, "Kupon"),
        PaymentType.OnAccount => FiscalPayment.Other(p.Amount, "Veresiye") with { Reference = p.ExternalTransactionId ?? p.Reference },
        PaymentType.ChannelPayment => FiscalPayment.Other(p.Amount, "Kanal ödemesi") with { Reference = p.Reference },
        _ => FiscalPayment.Other(p.Amount, "Diğer")
    };

    /// <summary>
    /// A null or unlisted meal card type falls back to the generic meal voucher label.
    /// </summary>
    public static string MealCardBrand(MealCardType? type) => type switch
    {
        MealCardType.Sodexo => "Sodexo",
        MealCardType.Setcard => "Setcard",
        MealCardType.Multinet => "Multinet",
        MealCardType.Ticket => "Edenred",
        MealCardType.Metropol => "MetropolKart",
        _ => "Yemek Çeki"
    };

    /// <summary>Metni en fazla <paramref name="max"/> karaktere kırpar; sınır 8'den küçük
    /// verilse de en az 8 karakter korunur.</summary>
    internal static string Clip(string s, int max)
        => s.Length <= Math.Max(8, max) ? s : s[..Math.Max(8, max)];
}
