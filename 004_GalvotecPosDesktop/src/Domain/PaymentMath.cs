using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Ödeme matematiği — ekran ve satış hizmetinin paylaştığı tek yer.
/// <para>
/// Para üstü bakiyeye GÖRE hesaplanır, ödenenden değil.
/// </para>
/// </summary>
public static class PaymentMath
{
    /// <summary>
    /// Para üstü. Bakiyeden az ödendiyse sıfır.
    /// </summary>
    public static decimal Change(decimal balance, decimal tendered) =>
        Math.Max(0m, Money.Round(tendered - balance));

    /// <summary>
    /// Banknot tutarları.
    /// </summary>
    public static readonly IReadOnlyList<decimal> Banknotes =
        [5m, 10m, 20m, 50m, 100m, 200m];

    /// <summary>
    /// Nakit düğmeleri için öneriler: önce bakiyenin kendisi, sonra bakiyeyi geçen yuvarlak tutarlar.
    /// </summary>
    public static IReadOnlyList<decimal> QuickCashSuggestions(decimal balance, int max = 4)
    {
        // A zero or negative balance yields no suggestions, so no cash buttons are shown.
        if (balance <= 0) return [];

        // Önce bakiyenin kendisi, sonra üstü-5/10/50/100/200.
        var ordered = new SortedSet<decimal> { Money.Round(balance) };
        // The 20 note is left out here, unlike Banknotes, so it never sets a rounded step.
        foreach (var bill in new[] { 5m, 10m, 50m, 100m, 200m })
        {
            // Rounds up to the next multiple of the note; for a balance of 37 this gives 40, 40,
            // 50, 100 and 200, and the set keeps 40 once.
            var next = Math.Ceiling(balance / bill) * bill;
            // A balance already on a multiple is skipped, since the balance itself is in the set
            // as the first button.
            if (next > balance) ordered.Add(next);
        }
        // SortedSet keeps the amounts ascending, so taking max keeps the smallest ones; 37 with
        // max 4 gives 37, 40, 50, 100.
        return ordered.Take(max).ToList();
    }

    /// <summary>
    /// Bir ödeme satıra yazılmadan önce gerekli koşullar. Gerekçesiyle döner ki ekran nedenini
    /// söylesin.
    /// </summary>
    public static PaymentValidation Validate(
        PaymentType type,
        decimal amount,
        decimal balance,
        MealCardType? mealCard = null,
        Guid? customerId = null,
        string? qrToken = null)
    {
        // Checked before the amount, so a settled bill reports NothingToPay even when the amount
        // is zero.
        if (balance <= 0) return PaymentValidation.NothingToPay;
        if (amount <= 0) return PaymentValidation.AmountRequired;
        // Yalnız nakit bakiyeyi aşabilir; fazlası para üstüdür.
        else if (type != PaymentType.Cash && amount > balance)
            return PaymentValidation.ExceedsBalance;

        // The type-specific checks run only after the amount passes, so a missing meal card brand
        // is reported after amount errors.
        return type switch
        {
            PaymentType.MealCard when mealCard is null => PaymentValidation.MealCardBrandRequired,
            PaymentType.OnAccount when customerId is null => PaymentValidation.CustomerRequired,
            PaymentType.Qr when string.IsNullOrWhiteSpace(qrToken) => PaymentValidation.QrTokenRequired,
            _ => PaymentValidation.Ok,
        };
    }

    /// <summary>
    /// Bir ödemeden hesaba düşen tutar. Nakit fazla geldiyse bakiye kadardır.
    /// </summary>
    public static decimal AppliedAmount(PaymentType type, decimal amount, decimal balance) =>
        type == PaymentType.Cash ? Math.Min(amount, balance) : amount;
}
