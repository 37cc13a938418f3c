/*
 * Holds the customer display layout names, hint texts and the rule for picking a layout. Resolve
 * returns the layout stored in the client settings. With none stored, it falls back on whether the
 * customer display is enabled. NewInstallDefault names the Split layout.
 */
using Galvotec.Pos.Desktop.Infrastructure;

namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

public static class CustomerDisplayLayouts
{
    public const CustomerDisplayLayout NewInstallDefault = CustomerDisplayLayout.Split;

    public const string ClassicTitle = "Klasik";
    public const string SplitTitle = "Bölünmüş";
    public const string ClassicHint = "Klasik: boşta görseller tam ekran, siparişte tam ekran fiş tablosu.";
    public const string SplitHint = "Bölünmüş: solda işletme logosu ve müşteri ekranı görselleri (yoksa menü ekranı görselleri), sağda hesap özeti. Görseller bu sayfadaki Medya bölümünden gelir; ayrıca yükleme gerekmez.";

    ///<summary>Seçim hiç kaydedilmemişse: müşteri ekranı açık olanlarda klasik,
    ///kapalı olanlarda bölünmüş düzen.</summary>
    public static CustomerDisplayLayout Resolve(ClientSettings s)
        => s.CustomerDisplayLayout ?? (s.CustomerDisplayEnabled
            ? CustomerDisplayLayout.Classic
            : CustomerDisplayLayout.Split);
}
