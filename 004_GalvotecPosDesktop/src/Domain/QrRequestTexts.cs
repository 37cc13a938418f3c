using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>QR menü masa istekleri ve QR menü raporunun ekran metinleri.</summary>
public static class QrRequestTexts
{
    /// <summary>Misafire gösterilen hazır ret sebepleri.</summary>
    public static readonly IReadOnlyList<string> RejectReasons =
        ["Ürün tükendi", "Mutfak kapandı", "Masa için sipariş garsonla alınacak", "Diğer"];

    public static string Kind(QrTableRequestKind kind) => kind switch
    {
        QrTableRequestKind.Waiter => "Garson çağırıyor",
        QrTableRequestKind.Bill => "Hesap istiyor",
        QrTableRequestKind.Order => "Sipariş isteği",
        _ => kind.ToString(),
    };

    /// <summary>Masa kutucuğundaki kısa rozet.</summary>
    public static string Badge(QrTableRequestKind kind) => kind switch
    {
        QrTableRequestKind.Waiter => "Garson",
        QrTableRequestKind.Bill => "Hesap",
        QrTableRequestKind.Order => "Sipariş",
        _ => kind.ToString(),
    };

    public static string Status(QrTableRequestStatus status, string? handledBy, string? message)
    {
        var text = status switch
        {
            QrTableRequestStatus.Pending => "Bekliyor",
            QrTableRequestStatus.Delivered => "İletildi",
            QrTableRequestStatus.Accepted => "Kabul edildi",
            QrTableRequestStatus.Rejected => "Reddedildi",
            QrTableRequestStatus.Done => "Tamamlandı",
            QrTableRequestStatus.Expired => "Zaman aşımı",
            _ => status.ToString(),
        };
        if (!string.IsNullOrWhiteSpace(handledBy)) text += " · " + handledBy;
        if (!string.IsNullOrWhiteSpace(message)) text += " · " + message;
        return text;
    }

    public static string TableTitle(string tableName) => "Masa " + tableName + " · istekler";

    public static string OpenCount(int count) => count == 1
        ? "1 masa isteği bekliyor"
        : string.Format(Money.Turkish, "{0} masa isteği bekliyor", count);

    public static string EstimatedTotal(string amount) => "Tahmini tutar: " + amount;

    /// <summary>Bulut aktarımının durumu; hata varsa hata, yoksa son yoklama zamanı.</summary>
    public static string Relay(bool active, DateTimeOffset? lastPollAt, string? lastError)
    {
        if (!active) return "Masa istekleri kapalı";
        if (!string.IsNullOrWhiteSpace(lastError)) return "Bağlantı sorunu: " + lastError;
        return lastPollAt is { } at
            ? "Açık · son kontrol " + at.ToLocalTime().ToString("HH:mm", Money.Turkish)
            : "Açık · henüz kontrol edilmedi";
    }

    /// <summary>Menü mühendisliği sınıfının adı.</summary>
    public static string ClassName(MenuClass menuClass) => menuClass switch
    {
        MenuClass.Star => "Yıldız",
        MenuClass.Plowhorse => "Sadık",
        MenuClass.Puzzle => "Bilmece",
        MenuClass.Dog => "Zayıf",
        _ => "—",
    };

    public static string ApplyOrderConfirm(string categoryName, IReadOnlyList<string> suggestedNames) =>
        string.Format(Money.Turkish, "\"{0}\" kategorisindeki ürünlerin QR menü sırası şöyle olsun mu?\n\n{1}",
            categoryName, string.Join("\n", suggestedNames.Select((n, i) => $"{i + 1}. {n}")));
}
