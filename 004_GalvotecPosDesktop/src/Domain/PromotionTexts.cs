using Galvotec.Pos.Contracts.Promotions;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Promosyon ekranının kalıp ve durum metinleri.</summary>
public static class PromotionTexts
{
    /// <summary>Kalıbın kartta görünen adı.</summary>
    public static string TemplateTitle(PromotionTemplate template) => template switch
    {
        PromotionTemplate.BuyXPayY => "Kaç Al Kaçı Öde",
        PromotionTemplate.PurchaseReward => "Alışverişlerinize Ödül",
        PromotionTemplate.HappyHour => "Mutlu Saat",
        PromotionTemplate.ProductDiscount => "Ürün İndirimi",
        PromotionTemplate.TimedProductPrice => "Kampanya Fiyatı",
        PromotionTemplate.LadderDiscount => "Basamaklı İndirim",
        PromotionTemplate.ModifierDiscount => "Ek İndirimi",
        PromotionTemplate.CheckRefund => "Para İadesi",
        PromotionTemplate.KioskOnly => "Sadece Kiosktan",
        PromotionTemplate.TouriXicMobilePayment => "TouriXic Mobil Ödeme",
        PromotionTemplate.ReOrClosedCheckDelete => "Re/Kapalı Hesabı Silme",
        _ => template.ToString(),
    };
}
