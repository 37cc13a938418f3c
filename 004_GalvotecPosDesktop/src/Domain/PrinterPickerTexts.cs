using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Yazıcı seçimi metinleri: yönetici sipariş fişinin nereye gideceğini sözle görür
/// </summary>
public static class PrinterPickerTexts
{
    public const string Title = "Yazıcı";
    public const string Own = "Bu üründe seçildi";
    public const string OwnGroup = "Bu grupta seçildi";
    public const string FromGroup = "Gruptan geliyor";
    public const string NoPrinter = "Yazıcısı yok";
    public const string BackToGroup = "Gruba dön";
    public const string SummaryPrefix = "Sipariş fişi: ";
    public const string ToReceipt = "Sipariş fişi: kasa yazıcısı";
    /// <summary>
    /// Says what happens when no printer is set: the ticket goes to the till printer and the
    /// kitchen does not see it.
    /// </summary>
    public const string NoneSelected =
        "Yazıcı seçilmedi. Bu ürünün sipariş fişi kasa yazıcısına düşer; mutfak görmez.";
    /// <summary>{0} = depo adı</summary>
    public const string PrimaryNoteFormat = "Stok {0} deposundan düşer.";
    /// <summary>
    /// Used in place of the group name in DiffersFormat when no group name is available.
    /// </summary>
    public const string GroupFallback = "Bu ürünün";
    /// <summary>{0} = grup adı, {1} = yazıcı adı</summary>
    public const string DiffersFormat = "{0} grubu {1} yazıcısına gidiyor; bu ürün farklı.";
}
