/*
 * Holds the Turkish messages shown when cancelling an order that already has payments. Describe
 * builds a per-type summary of those payments.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Ödemesi olan adisyonun iptaliyle ilgili kullanıcı metinleri; onay penceresi ve iptal
/// denetimi aynı metinleri buradan kullanır.
/// </summary>
public static class OrderCancelTexts
{
    public const string PaymentsTitle = "Adisyonda ödeme var";
    public const string UnfiscalizedFormat =
        "Bu adisyonda fişi kesilmemiş {0} ödeme var. Ödemeyi geri alıp adisyonu iptal et?";
    /// <summary>
    /// The text starts with two newlines, which sets it off as its own paragraph when it is joined
    /// after another message.
    /// </summary>
    public const string CardNote =
        "\n\nKart ödemesi var: kart cihazda (banka POS'u / yazarkasa) onaylandıysa para " +
        "müşteriye ancak cihazda kart iptali ile döner. Önce cihazda kart iptalini yapın, " +
        "sonra devam edin.";
    public const string Confirm = "Ödemeyi geri al ve iptal et";
    public const string VoidReason = "Adisyon iptali: fişi kesilmemiş ödeme geri alındı";
    public const string FiscalizedPayments =
        "Bu adisyonun fişi kesilmiş ödemesi var; adisyon bu yolla iptal edilmez. " +
        "Pavo'da \"Fişi iptal et\", diğer yazarkasalarda iade belgesi kullanın.";
    public const string AppBalancePayments =
        "Bu adisyonda uygulama bakiyesi (sadakat) ödemesi var. Önce ödeme ekranından " +
        "o ödemeyi geri alın (sadakat PIN'i gerekir), sonra adisyonu iptal edin.";

    /// <summary>İptal denetimlerinin kullanıcıya gösterdiği metinler.</summary>
    public const string NotEditable = "Bu adisyon artık değiştirilemez (kapanmış ya da iptal edilmiş).";
    public const string NoPermission = "Adisyonu iptal etme yetkiniz yok.";

    /// <summary>
    /// Payments are grouped by type in order of first appearance. Each group's amounts are summed
    /// and formatted, then followed by the type's display name lowercased with Turkish rules, so
    /// two payments of 50 and 25 of one type give "75,00 ₺" plus that name. An empty input yields
    /// an empty string.
    /// </summary>
    public static string Describe(IEnumerable<PaymentDto> payments) => string.Join(", ", payments
        .GroupBy(p => p.Type)
        .Select(g => $"{Money.Format(g.Sum(p => p.Amount))} {DisplayNames.Of(g.Key).ToLower(Money.Turkish)}"));
}
