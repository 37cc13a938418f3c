/*
 * Splits a bill balance into payment parts, either evenly or from the amounts a cashier enters. It
 * also works out a selected quantity's share of a line total. Even splits are done in whole cents
 * so the parts add back to the rounded balance. The user-facing texts for split payments and part
 * receipts live here too. Describe builds a one-line summary of a fiscal receipt from its payment
 * types, amount, numbers and status.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Desktop.Domain;

public static class SplitCalculator
{
    /// <summary>
    /// Splits the balance into the given number of parts, which must be at least one. A zero or
    /// negative balance gives that many zero parts.
    /// </summary>
    public static IReadOnlyList<decimal> Equal(decimal balance, int parts)
    {
        if (parts < 1) throw new ArgumentOutOfRangeException(nameof(parts));
        if (balance <= 0) return Enumerable.Repeat(0m, parts).ToList();

        // Works in whole cents so that the sum of the parts equals the balance after rounding to
        // cents.
        var cents = (long)Math.Round(balance * 100m, MidpointRounding.AwayFromZero);
        var baseCents = cents / parts;
        // The leftover cents go one each to the first parts. For example, 100.00 over 3 gives
        // 10000 cents, a base of 3333 and 1 extra, so the parts are 33.34, 33.33 and 33.33.
        var extra = cents % parts;
        var result = new List<decimal>(parts);
        for (var index = 0; index < parts; index++)
        {
            var part = baseCents + (index < extra ? 1 : 0);
            result.Add(part / 100m);
        }
        return result;
    }

    /// <summary>
    /// Zero and negative amounts are dropped and each remaining amount is rounded. If the rounded
    /// sum exceeds the balance, exceeds is set and the plan is returned as entered.
    /// </summary>
    public static IReadOnlyList<decimal> ByAmounts(decimal balance, IEnumerable<decimal> amounts, out bool exceeds)
    {
        var plan = amounts.Where(static a => a > 0).Select(Money.Round).ToList();
        var sum = plan.Sum();
        exceeds = sum > balance;
        // When the entered amounts fall short, one extra part covers the rest. For example, a
        // balance of 100 with 30 and 50 gives 30, 50 and 20. An exact sum adds no part.
        if (!exceeds && sum < balance) plan.Add(Money.Round(balance - sum));
        return plan;
    }

    /// <summary>
    /// Returns the share of a line's total for the selected quantity. A non-positive line quantity
    /// gives 0.
    /// </summary>
    public static decimal LineShare(decimal lineTotal, decimal lineQuantity, decimal selectedQuantity)
    {
        if (lineQuantity <= 0) return 0;
        // Selecting the whole quantity or more returns the exact total, with no rounding. For
        // example, a total of 90 over 3 units with 1 selected gives Money.Round(30).
        if (selectedQuantity >= lineQuantity) return lineTotal;
        return Money.Round(lineTotal * selectedQuantity / lineQuantity);
    }
}

/// <summary>
/// Bölünmüş ödeme ve parça fişleri için arayüz metinleri.
/// </summary>
public static class SplitReceiptTexts
{
    /// <summary>
    /// The numbered placeholders in these format strings are filled through string.Format by the
    /// callers.
    /// </summary>
    public const string PartDoneFormat = """
        Parça fişi kesildi ({0}). Kalan {1}: sıradaki parça için ödeme türünü seçin.
        """;

    public const string PartPaidFormat = "Parça ödendi. Kalan {0}: sıradaki parça için ödeme türünü seçin.";

    public const string ChooseMethod = "Kalan tutar için ödeme türünü seçin (Nakit, Kart, Yemek kartı…).";

    public const string ResumeFormat = """
        Bu hesap bölündü: {0} parça ödendi ve fişi kesildi. Kalan {1} için ödeme türünü seçin.
        """;

    public const string CancelPartConfirmFormat = """
        Bu parçanın Pavo belgesi var ({0} {1}, belge {2}). Ödemeyi geri almak için parça fişi iptal edilir; diğer parçalar geçerli kalır.
        """;

    public const string CancelPartTitle = "Parça fişini iptal et";

    public const string ExactPart = "Tam tutar (bu parça)";

    public const string PayRestTitle = "Kalan tüm parçaları tek fişte öde";

    public const string PayRestConfirmFormat = "Bu hesap bölündü; seçili parça yok. Kalan {0} tutarın tamamı tek fişte alınsın mı?";

    public const string PayRestOk = "Kalanın tamamını öde";

    public const string BadgeFormat = "Parçalı · {0} fiş";

    public const string SaleCountLabel = "Satış (fiş)";

    public const string UnsentCollectionLabel = "Fişi kesilmemiş tahsilat (Pavo'ya gönderilmedi)";

    public const string UnsentCollectionDetailFormat = "{0} açık adisyon: ödemesi alınmış, fişi kesilmemiş; adisyonu kapatın";

    public const string SaleAverageFormat = "ortalama satış {0}";

    public const string SaleCountHint = "hesabı bölünmüş adisyonun her parçası ayrı satış; Pavo'daki geçerli satışlarla aynı (iptal edilenler ve fiş kesilmeyen 0 TL adisyonlar sayılmaz)";

    public const string SplitReceiptOrdersFormat = "{0} adisyon parçalı ödendi (her parça ayrı fiş)";

    public const string ReceiptsTitle = "Fişler";

    public const string ReceiptCancelled = "İptal edildi";

    public const string ReceiptValid = "Geçerli";

    public const string CancelAll = "Tümünü iptal et";

    public const string ChooseReceiptTitle = "Hangi fiş iptal edilsin?";

    public const string ChooseReceiptMessage = """
        Bu adisyon parçalı ödendi; her parçanın ayrı fişi var. Tek bir fişi iptal ederseniz yalnız o fişin ödemesi geri alınır, diğer fişler geçerli kalır.
        """;

    public const string CancelAllConfirmFormat = """
        {0} fiş sırayla iptal edilecek. Her fiş için ayrı iptal penceresi açılır (fiş kanıtı her fiş için ayrı). Bir fişte vazgeçer ya da iptal yarım kalırsa kalan fişlere dokunulmaz.
        """;

    public const string CancelAllDoneFormat = "{0} / {1} fiş iptal edildi.";

    /// <summary>
    /// Parts are joined with " · ". The sale number and the document number are only added when
    /// they are present, and the status always comes last.
    /// </summary>
    public static string Describe(FiscalReceiptDto r)
    {
        var parts = new List<string>
        {
            string.Join(", ", r.PaymentTypes.Select(DisplayNames.Of)),
            Money.Format(r.Amount)
        };

        if (!string.IsNullOrEmpty(r.SaleNumber)) parts.Add($"satış {r.SaleNumber}");
        if (!string.IsNullOrEmpty(r.DocumentNo)) parts.Add("belge " + r.DocumentNo);

        parts.Add(r.IsCancelled ? "iptal edildi" : "geçerli");

        return string.Join(" · ", parts);
    }
}
