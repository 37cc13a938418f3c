using System.Globalization;
using System.Text.RegularExpressions;
using Galvotec.Pos.Contracts.Licensing;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>How close the dealer licence renewal is: no notice, approaching, urgent or lapsed.</summary>
public enum RenewalNoticeKind
{
    None,
    Upcoming,
    Urgent,
    Expired
}

/// <summary>
/// Rules of the dealer-sold licence: days to renewal, the reminder buckets and texts, the sales
/// lock and the dealer's contact. The till never shows prices; the dealer quotes them.
/// </summary>
public static partial class DealerLicenseRules
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Reminders are given once per bucket: 30, 14, 7, 3 and 1 days before, and on the day.</summary>
    private static readonly int[] Buckets = [30, 14, 7, 3, 1, 0];

    /// <summary>Whole days to the renewal date, rounded up; null when there is no date.</summary>
    public static int? DaysLeft(DateTime? renewsAt, DateTime nowUtc)
    {
        if (renewsAt is not { } at) return null;
        var utc = at.Kind == DateTimeKind.Local ? at.ToUniversalTime() : at;
        return (int)Math.Ceiling((utc - nowUtc).TotalDays);
    }

    /// <summary>The reminder kind and the bucket the days fall in.</summary>
    public static (RenewalNoticeKind Kind, int? Days) Notice(int? daysLeft)
    {
        if (daysLeft is not { } days || days > Buckets[0]) return (RenewalNoticeKind.None, null);
        if (days <= 0) return (RenewalNoticeKind.Expired, 0);
        var bucket = Buckets.Where(b => b >= days).Min();
        return (days <= 7 ? RenewalNoticeKind.Urgent : RenewalNoticeKind.Upcoming, bucket);
    }

    public static bool IsSalesLocked(LicenseRenewalDto? renewal) =>
        renewal?.LockState == LicenseRenewalDto.LockSalesLocked;

    public static string FormatDate(DateTime? date) =>
        date is { } d ? d.ToLocalTime().ToString("dd.MM.yyyy", Tr) : "—";

    /// <summary>"Bayiniz: name · phone", or null when neither is known.</summary>
    public static string? DealerContact(LicenseRenewalDto? renewal)
    {
        var parts = new[] { renewal?.DealerName, renewal?.DealerPhone }.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        return parts.Count == 0 ? null : "Bayiniz: " + string.Join(" · ", parts);
    }

    public static string StatusText(LicenseRenewalDto renewal, int? daysLeft) =>
        IsSalesLocked(renewal) ? "Satış kilitli — yenileme için bayinizi arayın"
        : daysLeft is <= 0 || renewal.Status == LicenseRenewalDto.StatusRenewalExpired ? "Yenileme süresi doldu"
        : renewal.Status == LicenseRenewalDto.StatusRenewalDue || daysLeft is <= Buckets0 ? "Yenileme yaklaşıyor"
        : renewal.Status == LicenseRenewalDto.StatusDemo ? "Tanıtım lisansı"
        : "Etkin";

    public static string BandText(RenewalNoticeKind kind, LicenseRenewalDto renewal, int daysLeft)
    {
        var contact = DealerContact(renewal) is { } c ? " " + c + "." : string.Empty;
        return kind switch
        {
            RenewalNoticeKind.Expired => "Lisans yenileme süresi doldu." + contact,
            RenewalNoticeKind.None => string.Empty,
            _ => $"Lisans yenilemesine {daysLeft} gün kaldı ({FormatDate(renewal.RenewsAt)})." + contact,
        };
    }

    public static (string Title, string Body) NoticeText(RenewalNoticeKind kind, LicenseRenewalDto renewal, int daysLeft) => kind switch
    {
        RenewalNoticeKind.Expired => ("Lisans yenilenmedi",
            "Lisans yenileme tarihi geçti. Satışın kilitlenmemesi için bayinizle görüşün." + Contact(renewal)),
        RenewalNoticeKind.Urgent => ("Lisans yenilemesi yakın",
            $"Lisans yenilemesine {daysLeft} gün kaldı ({FormatDate(renewal.RenewsAt)}). Bayinizle görüşün." + Contact(renewal)),
        _ => ("Lisans yenilemesi",
            $"Lisans {FormatDate(renewal.RenewsAt)} tarihinde yenilenecek ({daysLeft} gün)." + Contact(renewal)),
    };

    /// <summary>The text with every price amount taken out; the dealer gives prices.</summary>
    public static string? HidePrices(string? text) =>
        text is null ? null : PriceRegex().Replace(text, "(fiyat için bayinize danışın)");

    public static IReadOnlyList<string> HidePrices(IReadOnlyList<string> texts) =>
        texts.Select(t => HidePrices(t)!).ToList();

    private const int Buckets0 = 30;

    private static string Contact(LicenseRenewalDto renewal) =>
        DealerContact(renewal) is { } c ? "\n" + c : string.Empty;

    [GeneratedRegex(@"(₺\s*\d[\d.,]*)|(\d[\d.,]*\s*(₺|(TL|TRY)\b))", RegexOptions.IgnoreCase)]
    private static partial Regex PriceRegex();
}
