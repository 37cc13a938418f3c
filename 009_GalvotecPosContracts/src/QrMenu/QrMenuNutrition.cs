namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>
/// Besin değeri alanları: aralık dışındaki değer null olur, aralıktaki değer
/// bir ondalık basamağa yuvarlanır.
/// </summary>
public static class QrMenuNutrition
{
    public const int MaxCalories = 5_000;
    public const double MaxMacroGrams = 1_000;
    public const double MaxServingGrams = 5_000;

    /// <summary>
    /// Out-of-range or null values give null, not a clamped value; for example 12.25 becomes 12.3,
    /// and 1000.01 grams becomes null.
    /// </summary>
    public static decimal? Grams(decimal? value, double min, double max)
        => value is { } number && number >= (decimal)min && number <= (decimal)max
            ? Math.Round(number, 1, MidpointRounding.AwayFromZero) : null;

    public static decimal? Macro(decimal? value)
        => Grams(value, 0, MaxMacroGrams);

    /// <summary>
    /// A serving must be at least 1 gram, while a macro value may be 0.
    /// </summary>
    public static decimal? Serving(decimal? value)
        => Grams(value, 1, MaxServingGrams);
}
