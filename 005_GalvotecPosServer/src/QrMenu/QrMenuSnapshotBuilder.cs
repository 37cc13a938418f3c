using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Server.QrMenu;

public static class QrMenuSnapshotBuilder
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    /// <summary>
    /// Keeps a promo only when it is non-negative and strictly below the price, rounded to cents;
    /// 4.995 against 6 gives 5.00, equal or higher gives null.
    /// </summary>
    private static decimal? Promo(decimal? promoPrice, decimal price) =>
        promoPrice is >= 0m && promoPrice < price ? Math.Round(promoPrice.Value, 2, MidpointRounding.AwayFromZero) : null;

    /// <summary>
    /// Blank or whitespace text becomes null so the serializer omits it.
    /// </summary>
    private static string? Nz(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        return s.Trim();
    }

    /// <summary>
    /// Unknown kinds map to "0".
    /// </summary>
    private static string ModifierKind(Galvotec.Pos.Contracts.ModifierKind kind) => kind switch
    {
        Galvotec.Pos.Contracts.ModifierKind.With => "g",
        Galvotec.Pos.Contracts.ModifierKind.Without => "s",
        _ => "0"
    };
}
