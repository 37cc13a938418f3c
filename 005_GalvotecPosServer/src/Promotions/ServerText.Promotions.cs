using System.Globalization;
using Galvotec.Pos.Contracts.Promotions;

namespace Galvotec.Pos.Server.Localization;

/// <summary>
/// This piece holds the promotion texts: the receipt preview (<see cref="Promotions.ReceiptPreview"/>),
/// the promotion labels on fiscal lines and the central package checks. They are read through
/// <see cref="Current"/>, formatted with <see cref="Culture"/>.
/// </summary>
public static partial class ServerText
{
    public static CultureInfo Culture { get; } = CultureInfo.GetCultureInfo("tr-TR");

    public static Texts Current { get; } = new();

    public sealed partial class Texts
    {
        public string PromoPrevTitle => "KAMPANYA ÖNİZLEME";
        public string PromoPrevTest => "DENEME - MALİ DEĞERİ YOKTUR";
        public string PromoPrevLineFmt(string name, string quantity) => $"{quantity} x {name}";
        public string PromoPrevDiscount => "İndirim";
        public string PromoPrevSubtotal => "Ara toplam";
        public string PromoPrevVat => "KDV";
        public string PromoPrevTotal => "TOPLAM";
        public string PromoLineCombined => "İndirim + ";
        public string PromoLineGift => "Hediye: ";

        public string PromoPkgFormat => PromotionPackageEnvelope.FormatV1;
        public string PromoPkgUnsupportedFormat => "Kampanya paketinin biçimi desteklenmiyor.";
        public string PromoPkgUnknownKey => "Kampanya paketinin imza anahtarı tanınmıyor.";
        public string PromoPkgBadEncoding => "Kampanya paketinin kodlaması bozuk.";
        public string PromoPkgTooLarge => "Kampanya paketi boş ya da çok büyük.";
        public string PromoPkgInvalidSignature => "Kampanya paketinin imzası geçersiz.";
        public string PromoPkgNotCanonical => "Kampanya paketi kanonik JSON değil.";
        public string PromoPkgBadSchemaFmt => "Kampanya paketi okunamadı.";
        public string PromoPkgSchemaFmt => "Kampanya paketinin şema sürümü desteklenmiyor.";
        public string PromoPkgHeaderInvalid => "Kampanya paketinin kimliği ya da sürümü geçersiz.";
    }
}
