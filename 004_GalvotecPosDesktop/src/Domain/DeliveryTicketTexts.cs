/*
 * Holds Turkish wording, as compile-time constants, for two screens. The first assigns
 * delivery-ticket printers per channel and lists recent tickets for reprinting. The second decides
 * how a ready menu product is tracked in stock: made from a recipe, resold as is, or not tracked.
 */
namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Paket fişi ekranındaki Türkçe metinler.
/// </summary>
public static class DeliveryTicketTexts
{
    public const string ChannelPrinters = "Kanal başına paket fişi yazıcısı";
    /// <summary>
    /// {0} is the channel; the text gives the fallback order as the delivery printer, then the bill
    /// printer.
    /// </summary>
    public const string UnassignedFormat = "{0} için yazıcı seçilmedi. Bu fişler paket yazıcısına, o da yoksa hesap fişi yazıcısına düşer.";
    public const string RecentTitle = "Son paket fişleri";
    public const string ReprintTitle = "Yeniden bas";
    /// <summary>
    /// The escaped quotes print a literal "YENİDEN BASIM" mark in the message; {0} is the ticket.
    /// </summary>
    public const string ReprintConfirmFormat = "{0} fişi daha önce basıldı. Yeni fişte \"YENİDEN BASIM\" yazar.";

    // Hazır menü ürünü reçete eşleştirme.
    public const string RcpMaterialSearch = "Malzeme ara";
    /// <summary>
    /// {0} is the typed material name, shown inside literal quotes.
    /// </summary>
    public const string RcpNewMaterialFormat = "\"{0}\" yeni malzeme olarak ekle";
    public const string RcpAddNewMaterial = "Ekle";
    public const string RcpNewMaterialInvalid = "Malzeme adı ve birim gerekli.";
    /// <summary>
    /// {0} is the material without a cost; the warning says profit will look higher than it is.
    /// </summary>
    public const string RcpUnknownCostFormat = "{0} için maliyet yok; kâr olduğundan yüksek görünür.";
    public const string RcpChooseRecipe = "Reçeteyle yapılır";
    public const string RcpChooseResale = "Hazır satılır";
    public const string RcpChooseUntracked = "Stok takibi yok";
    public const string RcpChoiceFailed = "Seçim uygulanamadı; bu ürünün mevcut stok bağını kontrol edin.";
    public const string RcpResaleDone = "Hazır satılan ürün olarak kaydedildi: satışta 1 birim düşer.";
    public const string RcpUntrackedDone = "Bu ürün için stok takibi yapılmayacak.";
}
