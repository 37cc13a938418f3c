/*
 * Turns delivery enums into display text: channel names come from fixed string accessors, while
 * the other enums use resource keys built from a prefix plus the member name, read in the
 * resources' current culture.
 */
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Display texts for the delivery-platform domain. A missing translation shows the enum name
/// instead of failing.
/// </summary>
public static class DeliveryTexts
{
    /// <summary>
    /// Channels with no case here, including values outside the enum, display their ToString
    /// result.
    /// </summary>
    public static string Channel(DeliveryChannel c) => c switch
    {
        DeliveryChannel.Trendyol => baa.gaz.rp(),
        DeliveryChannel.Yemeksepeti => baa.gaz.rq(),
        DeliveryChannel.Getir => baa.gaz.rQ(),
        DeliveryChannel.Migros => baa.gaz.rR(),
        _ => c.ToString()
    };

    /// <summary>
    /// A member X looks up the key DeliveryStatus_X, so renaming an enum member changes which
    /// resource entry it reads.
    /// </summary>
    public static string Status(DeliveryOrderStatus s) =>
        Strings.ResourceManager.GetString("DeliveryStatus_" + s, Strings.Culture) ?? s.ToString();

    /// <summary>The button label for a status transition.</summary>
    public static string Action(DeliveryOrderStatus s) =>
        Strings.ResourceManager.GetString("DeliveryAction_" + s, Strings.Culture) ?? s.ToString();

    public static string Payment(DeliveryPaymentKind k) =>
        Strings.ResourceManager.GetString("DeliveryPayment_" + k, Strings.Culture) ?? k.ToString();

    public static string Fulfillment(DeliveryFulfillment f) =>
        Strings.ResourceManager.GetString("DeliveryFulfillment_" + f, Strings.Culture) ?? f.ToString();

    /// <summary>
    /// Reject reasons use the shorter DeliveryReject_ prefix, not the enum's full type name.
    /// </summary>
    public static string RejectReason(DeliveryRejectReason r) =>
        Strings.ResourceManager.GetString("DeliveryReject_" + r, Strings.Culture) ?? r.ToString();
}
