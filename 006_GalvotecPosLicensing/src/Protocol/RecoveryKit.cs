/*
 * Builds the Turkish recovery-kit text for a backup passphrase, and checks, masks and normalizes
 * the e-mail address it goes to. Text assembles a fixed document from the business name, the
 * passphrase and a timestamp, then appends the numbered RestoreSteps. The records carry the send
 * inputs and the send outcome, and the e-mail helpers are independent string functions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Galvotec.Pos.Licensing.Protocol;

public sealed record RecoveryKitSendRequest
{
    public string Email { get; init; } = "";
    public string Token { get; init; } = "";
    public string BusinessName { get; init; } = "";
    public string Passphrase { get; init; } = "";
    public bool PassphraseChanged { get; init; }
}

public sealed record RecoveryKitSendResponse
{
    public bool Sent { get; init; }
    /// <summary>
    /// Unlike the request's strings, this has no initializer, so it stays null unless set.
    /// </summary>
    public string EmailMasked { get; init; }
    public DateTime SentAt { get; init; }
    public int RemainingToday { get; init; }
}

/// <summary>
/// Şifreli yedek parolası için kurtarma kiti (kağıda basdırma + e-postaya gönderme).
/// </summary>
public static class RecoveryKitContent
{
    public const string Title = "Lokmo Kurtarma Kiti";
    public const string Subject = "Lokmo Kurtarma Kitiniz (yedek parolası)";

    /// <summary>Kullanıcıya gösterilen sabit gizlilik vaadi.</summary>
    public const string SecurityPromise = "Yedek parolanızı saklamıyoruz. Parolayı kaybederseniz yedekleriniz açılamaz; bu belgeyi güvenli bir yerde tutun.";

    public const string EmailSecurityTip = "E-posta hesabınızı güçlü bir şifre ve iki adımlı doğrulamayla koruyun.";

    public static IReadOnlyList<string> RestoreSteps { get; } =
    [
        "Lokmo'yu açın ve yönetici olarak giriş yapın.",
        "Giriş ekranında «Yedekten Geri Yükle» seçeneğini seçin.",
        "Kasanızdaki .lokmobak uzantılı yedek dosyasını seçin.",
        "Yedek parolasını yukarıdaki kutucuğa tıpayarak onay veriniz.",
        "Geri yükleme bitince uygulamayı yeniden başlatın.",
        "Sorun yaşarsanız destek ekibimize ulaşın.",
    ];

    public static string Text(string businessName, string passphrase, DateTimeOffset at, bool passphraseChanged = false)
    {
        // Turkish culture drives both ToUpper, so the title's i-letters follow Turkish casing, and
        // the date format; the instant is shifted to the machine's local time first.
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        var sb = new StringBuilder();
        sb.AppendLine(Title.ToUpper(tr));
        sb.AppendLine(new string('=', 48));
        sb.AppendLine($"İşletme   : {(string.IsNullOrWhiteSpace(businessName) ? "--" : businessName.Trim())}");
        sb.AppendLine($"Tarih     : {at.ToLocalTime().ToString("dd.MM.yyyy HH:mm", tr)}");
        sb.AppendLine();
        sb.AppendLine("YEDEK PAROLASI");
        // The passphrase is written verbatim and untrimmed; only null or empty prints "--".
        sb.AppendLine(string.IsNullOrEmpty(passphrase) ? "--" : passphrase);
        if (passphraseChanged)
        {
            sb.AppendLine();
            sb.AppendLine($"Bu kiti son olarak {at.ToLocalTime().ToString("dd.MM.yyyy HH:mm", tr)} tarihinde, yedek parolası DEĞİŞMİŞKEN üretip gönderdim (bu gönderdiğiniz belge kağıdı bu değiştirilen parolayı yansıtır). Eski parolaların hepsi şimdi tek başına — artık lokalde yoktur.");
            sb.AppendLine("Eski/yeni parolalar karışmasın; bu kağıt yalnız en son alınan yedekler için geçerlidir.");
        }
        sb.AppendLine();
        sb.AppendLine("Bu belgede yedek parolasının yansıtılması, elektronik yedeğin kağıttan geri kurulabileceği anlamına GELMEZ — parola yardımla yedekleriniz KURTARILAMAZ.");
        sb.AppendLine();
        sb.AppendLine("Nasıl geri yüleyeceksiniz:");
        // Steps are numbered from 1 in list order, so reordering RestoreSteps changes the printed
        // numbers.
        for (int i = 0; i < RestoreSteps.Count; i++)
            sb.AppendLine($"{i + 1}. {RestoreSteps[i]}");
        sb.AppendLine();
        sb.AppendLine("Güvenlik: Bu e-postayı ve bu belgeyi güvenli bir yerde saklayın.");
        sb.AppendLine("Destek: destek@lokmo.com.tr");
        return sb.ToString();
    }

    /// <summary>E-posta adresini maskeler.</summary>
    public static string MaskEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return "--";
        var trimmed = email.Trim();
        var at = trimmed.IndexOf('@');
        // A missing '@', or an '@' at the start, yields "..." instead of a partial mask.
        if (at <= 0) return "...";
        var local = trimmed[..at];
        var rest = trimmed[(at + 1)..];
        var lastDot = rest.LastIndexOf('.');
        var domain = lastDot > 0 ? rest[..lastDot] : rest;
        var suffix = lastDot > 0 ? rest[lastDot..] : string.Empty;
        return $"{local[..Math.Min(2, local.Length)]}***@{(domain.Length > 0 ? domain[..1] : string.Empty)}...{suffix}";
    }

    /// <summary>Basit e-posta biçim denetimi.</summary>
    public static bool IsValidEmail(string email)
    {
        // The 200-character limit is checked before trimming, so surrounding whitespace counts
        // toward it.
        if (string.IsNullOrWhiteSpace(email) || email.Length > 200) return false;
        var trimmed = email.Trim();
        var at = trimmed.IndexOf('@');
        return at > 0 && at == trimmed.LastIndexOf('@') && trimmed.IndexOf('.', at) > at + 1 && !trimmed.EndsWith('.') && !trimmed.Any(char.IsWhiteSpace);
    }

    /// <summary>
    /// Has no null check, unlike the helpers above, so a null argument throws
    /// NullReferenceException.
    /// </summary>
    public static string NormalizeEmail(string email) => email.Trim().ToLowerInvariant();
}
