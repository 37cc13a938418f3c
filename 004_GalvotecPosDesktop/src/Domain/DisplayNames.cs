/*
 * Turns enum values into the labels users see. Most overloads look up a resource key made of a
 * prefix and the member name in Strings.Culture, and fall back to the bare member name when the
 * key is missing. The meal card overload instead maps each member to a fixed resource property.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Sabitlerin kullanıcıya görünen adı.
/// </summary>
public static class DisplayNames
{
    /// <summary>
    /// The key is the prefix plus ToString, so renaming a member changes the key. A missing
    /// resource returns null, and the raw member name is shown instead.
    /// </summary>
    public static string Of(PaymentType t) =>
        Strings.ResourceManager.GetString("Payment_" + t, Strings.Culture) ?? t.ToString();

    /// <summary>
    /// This is an explicit switch rather than a key lookup, so any member not listed gets the
    /// generic "other" label.
    /// </summary>
    public static string Of(MealCardType t) => t switch
    {
        MealCardType.Sodexo => Strings.MealCard_SodexoPaper,
        MealCardType.SodexoQr => Strings.MealCard_SodexoQr,
        MealCardType.Multinet => Strings.MealCard_MultinetPaper,
        MealCardType.MultinetQr => Strings.MealCard_MultinetQr,
        MealCardType.Ticket => Strings.MealCard_Edenred,
        _ => Strings.Common_Other,
    };

    public static string Of(OrderType t) =>
        Strings.ResourceManager.GetString("OrderType_" + t, Strings.Culture) ?? t.ToString();

    public static string Of(OrderStatus s) =>
        Strings.ResourceManager.GetString("OrderStatus_" + s, Strings.Culture) ?? s.ToString();

    public static string Of(LineStatus s) =>
        Strings.ResourceManager.GetString("LineStatus_" + s, Strings.Culture) ?? s.ToString();

    public static string Of(TableStatus s) =>
        Strings.ResourceManager.GetString("TableStatus_" + s, Strings.Culture) ?? s.ToString();
}
