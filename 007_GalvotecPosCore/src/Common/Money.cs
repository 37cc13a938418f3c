namespace Galvotec.Pos.Core.Common;

/// <summary>
/// A money amount in a currency. TRY is the base currency (CLAUDE.md §5.1); the currency travels
/// with the amount.
/// </summary>
public readonly record struct Money(decimal Amount, string Currency)
{
    /// <summary>Zero in the given currency.</summary>
    public static Money Zero(string currency = MoneyMath.DefaultCurrency) => new(0m, currency);

    /// <summary>An amount in TRY, rounded to kuruş.</summary>
    public static Money Try(decimal amount) => new(MoneyMath.Round(amount), MoneyMath.DefaultCurrency);

    /// <summary>Amount rounded to kuruş for display/persistence (standard kuruş round-off).</summary>
    public Money Rounded() => this with { Amount = MoneyMath.Round(Amount) };

    /// <summary>
    /// Addition and subtraction keep full precision; only the factories, Rounded and the multiply
    /// operator round to kuruş.
    /// </summary>
    public static Money operator +(Money a, Money b)
    {
        EnsureSameCurrency(a, b);
        return new Money(a.Amount + b.Amount, a.Currency);
    }

    public static Money operator -(Money a, Money b)
    {
        EnsureSameCurrency(a, b);
        return new Money(a.Amount - b.Amount, a.Currency);
    }

    /// <summary>Multiplies the amount by a factor, rounded to kuruş.</summary>
    public static Money operator *(Money a, decimal factor) => new(MoneyMath.Round(a.Amount * factor), a.Currency);

    private static void EnsureSameCurrency(Money a, Money b)
    {
        // Comparison is ordinal and case-sensitive, so "try" and "TRY" count as different
        // currencies and throw.
        if (!string.Equals(a.Currency, b.Currency, StringComparison.Ordinal))
            throw new InvalidOperationException($"Para birimleri farklı: {a.Currency} / {b.Currency}");
    }

    public override string ToString() => MoneyMath.Format(Amount, Currency);
}
