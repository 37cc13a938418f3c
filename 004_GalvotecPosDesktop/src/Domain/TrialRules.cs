using System.Globalization;
using Galvotec.Pos.Contracts.Licensing;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Deneme/üyelik için masaüstü tarafının saf kuralları. WPF'ten bağımsızdır:
/// deneme/üyelik bandı metinleri, engel türü ve güvenilir ödeme adresi.
/// </summary>
public static class TrialRules
{
    /// <summary>Deneme bandı en geç bu kadar gün kala acil sayılır.</summary>
    public const int UrgentDays = 3;

    /// <summary>Yenileme uyarı eşikleri (gün), büyükten küçüğe.</summary>
    public static readonly int[] RenewalThresholds = [30, 7, 1];

    /// <summary>
    /// Only the root names are listed; subdomains are accepted by the suffix check in IsTrustedUrl.
    /// </summary>
    private static readonly IReadOnlyList<string> TrustedHostList = ["vendor.example", "pay.vendor.example"];

    /// <summary>
    /// Güvenilir ödeme adresi sayılan konaklar (kök ve alt alan adları).
    /// </summary>
    public static IReadOnlyList<string> TrustedHosts => TrustedHostList;

    /// <summary>Durumun engel türü.</summary>
    public static LicenseBlockerKind BlockerOf(LicenseStateCode state, bool isAccessible, bool canCloseOut) => state switch
    {
        LicenseStateCode.Expired when isAccessible => LicenseBlockerKind.None,
        LicenseStateCode.Expired => LicenseBlockerKind.MembershipExpired,
        LicenseStateCode.Suspended or LicenseStateCode.Revoked when !isAccessible && canCloseOut => LicenseBlockerKind.Suspended,
        LicenseStateCode.TrialExpired => LicenseBlockerKind.TrialExpired,
        _ when !isAccessible && canCloseOut => LicenseBlockerKind.MembershipExpired,
        _ => LicenseBlockerKind.None
    };

    /// <summary>Deneme şeridinin metni.</summary>
    public static string TrialBandText(int? daysLeft, bool expired) => expired
        ? LicensingTexts.TrialBandExpired
        : string.Format(CultureInfo.GetCultureInfo("tr-TR"), LicensingTexts.TrialBand, Math.Max(0, daysLeft ?? 0));

    /// <summary>Deneme bandı acil mi (en geç 3 gün kalınca ya da süresi dolunca).</summary>
    public static bool IsTrialUrgent(int? daysLeft, bool expired) => expired || daysLeft is <= UrgentDays;

    /// <summary>
    /// Never shows fewer than 1 day, so a zero or negative count still reads "1 gün içinde".
    /// </summary>
    public static string GraceBandText(int daysLeft) =>
        string.Format(CultureInfo.GetCultureInfo("tr-TR"), LicensingTexts.GraceBand, Math.Max(1, daysLeft));

    /// <summary>
    /// Yenileme uyarı eşiği: kalan güne uyan 30/7/1 eşiklerinden en küçüğü; null = uyarma.
    /// </summary>
    public static int? RenewalThreshold(int? daysLeft)
    {
        // Null or more than 30 days left means no warning. A zero or negative count still matches
        // the 1-day threshold.
        if (daysLeft is not { } d || d > RenewalThresholds[0]) return null;
        // Picks the tightest threshold still met: 5 days gives 7, and 1 day gives 1.
        return RenewalThresholds.Where(t => d <= t).Min();
    }

    /// <summary>
    /// At 1 day or less the last-day wording is used instead of a count.
    /// </summary>
    public static string RenewalBandText(int daysLeft) => daysLeft > 1
        ? string.Format(CultureInfo.GetCultureInfo("tr-TR"), LicensingTexts.RenewalBand, daysLeft)
        : LicensingTexts.RenewalBandLastDay;

    /// <summary>Güvenilir ödeme adresi: https + <see cref="TrustedHosts" /> kökü ya da alt domaini.</summary>
    public static bool IsTrustedUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps
        && TrustedHosts.Any(h => u.Host.Equals(h, StringComparison.OrdinalIgnoreCase)
                                 || u.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));

    /// <summary>Durum sayfasındaki lisans türü satırı.</summary>
    public static string LicenseTypeText(string? licenseType, bool isTrial) => isTrial
        ? LicensingTexts.TypeTrial
        : string.IsNullOrWhiteSpace(licenseType) ? LicensingTexts.TypeAnnual : "Lokmo lisans";
}

/// <summary>
/// Deneme başlatma formunun saf kuralları: telefon normalizasyonu, e-posta ve satış kodu
/// denetimi, kod hatası ayrıştırması. WPF'ten bağımsızdır.
/// </summary>
public static partial class TrialForm
{
    /// <summary>
    /// Order is kept as listed, and the same instance is handed out through Provinces.
    /// </summary>
    private static readonly IReadOnlyList<string> ProvinceList =
    [
        "İl 01", "İl 02", "İl 03", "İl 04", "İl 05", "İl 06", "İl 07", "İl 08", "İl 09",
        "İl 10", "İl 11", "İl 12", "İl 13", "İl 14", "İl 15", "İl 16", "İl 17", "İl 18",
        "İl 19", "İl 20", "İl 21", "İl 22", "İl 23", "İl 24", "İl 25", "İl 26", "İl 27",
        "İl 28", "İl 29", "İl 30", "İl 31", "İl 32", "İl 33", "İl 34", "İl 35", "İl 36",
        "İl 37", "İl 38", "İl 39", "İl 40", "İl 41", "İl 42", "İl 43", "İl 44", "İl 45",
        "İl 46", "İl 47", "İl 48", "İl 49", "İl 50", "İl 51", "İl 52", "İl 53", "İl 54",
        "İl 55", "İl 56", "İl 57", "İl 58", "İl 59", "İl 60", "İl 61", "İl 62", "İl 63",
        "İl 64", "İl 65", "İl 66", "İl 67", "İl 68", "İl 69", "İl 70", "İl 71", "İl 72",
        "İl 73", "İl 74", "İl 75", "İl 76", "İl 77", "İl 78", "İl 79", "İl 80", "İl 81"
    ];

    /// <summary>
    /// ToString returns the label, so bound lists show the Turkish text while the contract code
    /// travels with it.
    /// </summary>
    private static readonly IReadOnlyList<TrialBusinessTypeOption> BusinessTypeList =
    [
        new TrialBusinessTypeOption(Galvotec.Pos.Contracts.Licensing.TrialBusinessType.Restaurant, "Restoran"),
        new TrialBusinessTypeOption(Galvotec.Pos.Contracts.Licensing.TrialBusinessType.Cafe, "Kafe"),
        new TrialBusinessTypeOption(Galvotec.Pos.Contracts.Licensing.TrialBusinessType.Bar, "Bar"),
        new TrialBusinessTypeOption(Galvotec.Pos.Contracts.Licensing.TrialBusinessType.Patisserie, "Pastane"),
        new TrialBusinessTypeOption(Galvotec.Pos.Contracts.Licensing.TrialBusinessType.FastFood, "Hızlı servis"),
        new TrialBusinessTypeOption(Galvotec.Pos.Contracts.Licensing.TrialBusinessType.Other, "Diğer")
    ];

    /// <summary>E-posta gibi ama tek @ ve en az bir nokta.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$")]
    private static partial System.Text.RegularExpressions.Regex EmailPattern();

    /// <summary>
    /// Gösterim biçimi <c>05xxxxxxxxx</c> — yaygın girdiler normalize edilir:
    /// 05xxxxxxxxx · 5xxxxxxxxx · 0090/+90/90 önekleri · boşluk/ayraç/parantez serbest.
    /// Geçersizse null.
    /// </summary>
    public static string? NormalizePhone(string? input)
    {
        // Null, empty or blank input is treated as invalid rather than throwing.
        if (string.IsNullOrWhiteSpace(input)) return null;
        // Non-digits are dropped, so spaces, dashes, parentheses and a plus sign are all ignored.
        var digits = new string(input.Where(char.IsAsciiDigit).ToArray());
        // "0090" is stripped at any length. "90" and a leading "0" are stripped only when the
        // length matches a full number, so a local 10-digit number starting with 90 is left alone.
        if (digits.StartsWith("0090", StringComparison.Ordinal)) digits = digits[4..];
        else if (digits.StartsWith("90", StringComparison.Ordinal) && digits.Length == 12) digits = digits[2..];
        else if (digits.StartsWith('0') && digits.Length == 11) digits = digits[1..];
        // Only 10-digit numbers starting with 5 pass: "+90 (532) 123 45 67" becomes "05321234567".
        if (digits.Length != 10 || digits[0] != '5') return null;
        return "0" + digits;
    }

    /// <summary>
    /// The length limit is checked before trimming, but the pattern is matched after trimming, so
    /// surrounding spaces count toward 150.
    /// </summary>
    public static bool IsValidEmail(string? email) =>
        !string.IsNullOrWhiteSpace(email) && email.Length <= 150 && EmailPattern().IsMatch(email.Trim());

    /// <summary>Satış kodu: 4–8 rakam.</summary>
    public static bool IsValidCode(string? code) =>
        code is { Length: >= 4 and <= 8 } && code.All(char.IsAsciiDigit);

    /// <summary>
    /// Hata iletisi satış kodu sorununa işaret ediyor mu.
    /// </summary>
    public static bool IsCodeProblem(string? message) =>
        message is not null
        && (message.Contains("sat\u0131\u015f kodu", StringComparison.OrdinalIgnoreCase)
            || message.Contains("kullan\u0131lm\u0131\u015f", StringComparison.OrdinalIgnoreCase)
            || message.Contains("yok", StringComparison.OrdinalIgnoreCase)
            || message.Contains("code", StringComparison.OrdinalIgnoreCase));

    public static IReadOnlyList<string> Provinces => ProvinceList;

    public static IReadOnlyList<TrialBusinessTypeOption> BusinessTypes => BusinessTypeList;
}

/// <summary>İşletme türü seçenekleri — <see cref="Galvotec.Pos.Contracts.Licensing.TrialBusinessType" /> kodlarıyla.</summary>
/// <param name="Type">Sözleşme kodu.</param>
public sealed record TrialBusinessTypeOption(Galvotec.Pos.Contracts.Licensing.TrialBusinessType Type, string Text)
{
    /// <summary>
    /// Lets combo boxes show the label without needing a template.
    /// </summary>
    public override string ToString() => Text;
}
