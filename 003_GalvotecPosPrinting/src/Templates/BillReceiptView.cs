using System;
using System.Collections.Generic;
using D = Galvotec.Pos.Printing.Documents;

namespace Galvotec.Pos.Printing.Templates;

/// <summary>
/// Müşteri hesap fişinin placeholder-model görünümü: restoranın bilgileri,
/// kalemler, toplamlar, KDV dökümü, alınan ödemeler, karekod ve alt yazı.
/// </summary>
public sealed record class BillReceiptModel
{
    /// <summary>Restoran adı.</summary>
    public required string BusinessName { get; init; }

    /// <summary>Restoran bilgi satırları (adres, VKN/ÖKC no vb.).</summary>
    public IReadOnlyList<string> BusinessLines { get; init; } = Array.Empty<string>();

    /// <summary>Fiş başlığı ("MÜŞTERİ HESAP FİŞİ").</summary>
    public string Title { get; init; } = "MÜŞTERİ HESAP FİŞİ";

    /// <summary>Masa adı ("MASA 12").</summary>
    public string TableName { get; init; } = "";

    /// <summary>Ticket no / fiş seri-sıra ("#004512").</summary>
    public string CheckNo { get; init; } = "";

    /// <summary>Garson adı.</summary>
    public string WaiterName { get; init; } = "";

    /// <summary>Masa kişi sayısı.</summary>
    public int? GuestCount { get; init; }

    /// <summary>Basım zamanı.</summary>
    public DateTimeOffset PrintedAt { get; init; }

    /// <summary>Kalemler.</summary>
    public required IReadOnlyList<BillLine> Lines { get; init; }

    /// <summary>İskontolar.</summary>
    public IReadOnlyList<AmountLine> Discounts { get; init; } = Array.Empty<AmountLine>();

    /// <summary>Servis ücreti.</summary>
    public AmountLine ServiceCharge { get; init; }

    /// <summary>Genel toplam.</summary>
    public decimal? Total { get; init; }

    /// <summary>KDV kırılımı satırları.</summary>
    public IReadOnlyList<VatLine> VatBreakdown { get; init; } = Array.Empty<VatLine>();

    /// <summary>Alınan ödemeler ("NAKİT 200,00").</summary>
    public IReadOnlyList<AmountLine> Payments { get; init; } = Array.Empty<AmountLine>();

    /// <summary>Alt notlar ("Teşekkürler" vb.).</summary>
    public IReadOnlyList<string> FooterLines { get; init; } = Array.Empty<string>();

    /// <summary>Fatura karekodu verisi.</summary>
    public string? QrData { get; init; }

    /// <summary>Karekod altındaki yazı.</summary>
    public string QrCaption { get; init; } = "";

    /// <summary>Arka plan watermark'ı.</summary>
    public string Watermark { get; init; } = "";

    /// <summary>Fiş logosu (basım için işlenmiş hali).</summary>
    public D.MonoBitmap? Logo { get; init; }

    /// <summary>Kişi başı özeti gösterilsin mi. Varsayılan: true.</summary>
    public bool ShowPerPerson { get; init; } = true;

    /// <summary>Bölünmüş ödeme satırları ("NAKİT    200,00").</summary>
    public IReadOnlyList<AmountLine> SplitParts { get; init; } = Array.Empty<AmountLine>();

    /// <summary>Özel teşekkür notu.</summary>
    public string ThankYouNote { get; init; } = "";

    /// <summary>WiFi adı.</summary>
    public string WifiName { get; init; } = "";

    /// <summary>WiFi şifresi.</summary>
    public string WifiPassword { get; init; } = "";

    /// <summary>Sadakat programı karekodu verisi.</summary>
    public string? LoyaltyQrData { get; init; }

    /// <summary>Yorum linki karekodu verisi.</summary>
    public string? ReviewQrData { get; init; }
}

/// <summary>Mutfak fişi satırı.</summary>
public sealed record class KitchenItem
{
    /// <summary>
    /// Name is required, so any object initializer that leaves it out fails to compile. A null or
    /// empty name is still accepted at run time.
    /// </summary>
    public required string Name { get; init; }
    /// <summary>
    /// Quantity defaults to one, so an item built without it counts as a single portion. Being
    /// decimal, it can hold fractional amounts such as 0.5 for a half portion. Nothing in this
    /// record rejects zero or negative values, so any check has to happen wherever items are
    /// created or printed.
    /// </summary>
    public decimal Quantity { get; init; } = Decimal.One;

    /// <summary>Ayrık malzemeler.</summary>
    public IReadOnlyList<string> Modifiers { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Note defaults to an empty string rather than null, matching the other text members. Code
    /// reading an item can test for length without a null check, unless a caller explicitly assigns
    /// null.
    /// </summary>
    public string Note { get; init; } = "";

    /// <summary>İptal (VOID) satırı mı?</summary>
    public bool IsVoid { get; init; }

    /// <summary>İptal gerekçesi.</summary>
    public string VoidReason { get; init; } = "";

    /// <summary>Mutfak fişi kursu.</summary>
    public string Course { get; init; } = "";

    /// <summary>İkram kalemi mi?</summary>
    public bool IsComplimentary { get; init; }
}
