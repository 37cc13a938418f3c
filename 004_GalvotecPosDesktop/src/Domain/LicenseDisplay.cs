using Galvotec.Pos.Contracts.Licensing;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Lisans ekranının sunucuya gitmeden yapılan hesapları — durum bandı, metinler,
/// kalan gün, kod biçimi.</summary>
public static class LicenseDisplay
{
    // ── Durum bandı ──

    public static LicenseBand BandOf(LicenseStateCode state, bool isOperational, bool isRestricted)
    {
        // Lisans yok / hazırlanıyor: bant gösterilmez.
        if (state is LicenseStateCode.None or LicenseStateCode.Initializing) return LicenseBand.None;
        // The checks run in precedence order: locked beats restricted, and restricted beats
        // warning.
        if (!isOperational) return LicenseBand.Locked;
        if (isRestricted) return LicenseBand.Restricted;
        if (state == LicenseStateCode.ValidWithWarnings) return LicenseBand.Warning;
        // States that are operational and neither restricted nor in warning show no band.
        return LicenseBand.None;
    }
    public static LicenseBand BandOf(LicenseStatusDto s) => BandOf(s.State, s.IsOperational, s.IsRestricted);

    /// <summary>Durum kodu → ekranda görünen başlık. Özel durumlar dışında ResX anahtarı
    /// <c>Lic_State_{kod}</c>; anahtar yoksa kodun adı.</summary>
    public static string StateText(LicenseStateCode state) => state switch
    {
        LicenseStateCode.None => Resources.Strings.Lic_State_None,
        LicenseStateCode.Initializing => Resources.Strings.Lic_State_Initializing,
        LicenseStateCode.Unknown => "Bilinmiyor",
        _ => Resources.Strings.ResourceManager.GetString("Lic_State_" + state, Resources.Strings.Culture) ?? state.ToString(),
    };

    /// <summary>Bitiş tarihine kalan gün — iki tarihten erken olanı alınır, yerel saat UTC'ye çevrilir,
    /// yukarı yuvarlanır ve eksiye düşmez.</summary>
    public static int? RemainingDays(DateTime? expiresAt, DateTime? leaseExpiresAt, DateTime nowUtc)
    {
        // Missing dates are skipped; when neither date is present the result is null, which means
        // there is no limit.
        var utc = new[] { expiresAt, leaseExpiresAt }.Where(d => d.HasValue).Select(d => d!.Value).ToList();
        if (utc.Count == 0) return null;       // süre sınırı yok
        var min = utc.Min();                   // erken biten tarih geçerli
        // Values of Unspecified kind are assumed to already be in UTC.
        var end = min.Kind == DateTimeKind.Local ? min.ToUniversalTime() : min;
        // A partial day counts as a whole day, so 0.2 days left shows as 1. A time already passed
        // shows 0, which RemainingText reports as expired.
        return Math.Max(0, (int)Math.Ceiling((end - nowUtc).TotalDays));
    }

    public static string RemainingText(int? days) => days is null
        ? Resources.Strings.Lic_NoExpiry
        : days == 0 ? Resources.Strings.Lic_Expired : string.Format(Resources.Strings.Lic_DaysLeft, days);

    /// <summary>Bant metni — Locked/Restricted için sunucunun mesajı eklenir; uyarıda mesaj yoksa yedek metin.</summary>
    public static string BandText(LicenseBand band, string? serverMessage) => band switch
    {
        LicenseBand.Locked => Resources.Strings.Lic_BandLocked + (string.IsNullOrWhiteSpace(serverMessage) ? string.Empty : " — " + serverMessage),
        LicenseBand.Restricted => Resources.Strings.Lic_BandRestricted + (string.IsNullOrWhiteSpace(serverMessage) ? string.Empty : " — " + serverMessage),
        LicenseBand.Warning => serverMessage ?? Resources.Strings.Lic_BandWarning,
        _ => string.Empty,
    };

    // ── Lisans kodu biçimi ──

    /// <summary>Girilen lisans kodunu düzenler: büyük harfe çevrilir, boşluk ve tireler atılır; 25 büyük
    /// harf/rakam değilse null, öyleyse 5'erli gruplar tireyle birleştirilir.</summary>
    public static string? NormalizeKey(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        // Spaces and dashes are removed before the length check, so "abcde-fghij ..." with any
        // grouping gives the same key.
        var raw = new string(input.ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        // Only ASCII A–Z and 0–9 are accepted. Exactly 25 characters are split into five groups of
        // 5, such as XXXXX-XXXXX-XXXXX-XXXXX-XXXXX.
        return raw.Length == 25 && raw.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9')
            ? string.Join('-', Enumerable.Range(0, 5).Select(i => raw.Substring(i * 5, 5)))
            : null;
    }

    /// <summary>Sunucudan gelen hata kodu lisansla ilgili mi.</summary>
    public static bool IsLicenseError(string? code) => code is LicenseCodes.Invalid or LicenseCodes.AlreadyActivated or LicenseCodes.NotActivated
        or LicenseCodes.ExpiredDate or LicenseCodes.BoundServerMismatch or LicenseCodes.AdminRevoked
        or LicenseCodes.OfflineLeaseExpired;
}
