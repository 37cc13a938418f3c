using System.Text.RegularExpressions;

namespace Galvotec.Pos.Server.Health;

/// <summary>
/// Günlük satırlarındaki kişisel ve gizli verileri maskeler: e-posta, telefon, IBAN, JWT,
/// şifre/PIN, uzun rakam dizileri, IP adresleri ve kullanıcı klasörü yolları.
/// </summary>
public static partial class PiiMasker
{
    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex Email();

    // eyJ….….… — üç base64url parçası. Başlangıç "eyJ" ({"alg":…}).
    [GeneratedRegex(@"eyJ[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}", RegexOptions.CultureInvariant)]
    private static partial Regex Jwt();

    // password= / parola= / X-Approval-Pin: / pin: … değeri
    [GeneratedRegex(@"(?i)\b(bearer|authorization|x-approval-pin|x-device-secret|pin|parola|password|secret|token|apikey|api_key)\b((?:\s*[:=]\s*|\s+)(?:bearer\s+)?)(""?)[^\s"",;}]+", RegexOptions.CultureInvariant)]
    private static partial Regex Keyed();

    // 05XX… / +90 5XX… / 5XX XXX XX XX
    [GeneratedRegex(@"(?<!\d)(?:\+?90[\s\-]?)?\(?0?5\d{2}\)?[\s\-]?\d{3}[\s\-]?\d{2}[\s\-]?\d{2}(?!\d)", RegexOptions.CultureInvariant)]
    private static partial Regex Phone();

    // 10–19 haneli, bitişik ya da boşluk/tire gruplu rakam dizileri. Nokta/iki nokta
    // komşuluğu (tarih/saat/IP) dışarıda kalır. Telefon regex'i önce çalışır.
    [GeneratedRegex(@"(?<![\d.:])(?:\d[\s\-]?){9,18}\d(?![\d.:])", RegexOptions.CultureInvariant)]
    private static partial Regex LongDigits();

    // TR IBAN: TR + 24 hane
    [GeneratedRegex(@"\bTR\d{2}[\s]?(?:[\dA-Z]{4}[\s]?){5}[\dA-Z]{2}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Iban();

    // IPv4 — loopback (127.x) olduğu gibi kalır; diğerlerinde yalnız ilk iki oktet görünür.
    [GeneratedRegex(@"\b(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})\b", RegexOptions.CultureInvariant)]
    private static partial Regex PrivateIpv4();

    // C:\Users\<oturum adı> yolları oturum adını ifşa eder.
    [GeneratedRegex(@"(?i)([A-Z]:\\Users\\)[^\\\s""]+", RegexOptions.CultureInvariant)]
    private static partial Regex WindowsUserPath();

    /// <summary>
    /// Satırdaki kişisel ve gizli verileri sırayla maskeler; boş ya da null satır olduğu gibi döner.
    /// </summary>
    public static string Mask(string line)
    {
        if (string.IsNullOrEmpty(line))
            return line;

        // The order matters. JWTs go first so a whole token is replaced even when no key precedes
        // it. Email comes before the digit patterns so digits inside addresses are not partly
        // masked.
        string firstPass = Jwt().Replace(line, "[Jwt]");
        // The key, separator and opening quote are kept and only the value is replaced, e.g.
        // "password=abc" becomes "password=[Gizli]".
        firstPass = Keyed().Replace(firstPass, m => $"{m.Groups[1].Value}{m.Groups[2].Value}{m.Groups[3].Value}[Gizli]");
        firstPass = Email().Replace(firstPass, "[Eposta]");
        // IBAN runs before Phone and LongDigits so its digits are not masked piecemeal as [Sayı].
        firstPass = Iban().Replace(firstPass, "[IBAN]");
        firstPass = Phone().Replace(firstPass, "[Telefon]");
        // The match is kept as it is only when its digits are 8 or 14 long, start with "90", and
        // it contains only digits and hyphens.
        firstPass = LongDigits().Replace(firstPass, m => LooksLikeTckn(m.Value) ? m.Value : "[Sayı]");
        firstPass = PrivateIpv4().Replace(firstPass, m => m.Groups[1].Value == "127" ? m.Value : $"{m.Groups[1].Value}.{m.Groups[2].Value}.x.x");
        // The drive and \Users\ prefix are kept; only the folder name after them is replaced.
        firstPass = WindowsUserPath().Replace(firstPass, "[Kullanıcı]");
        return firstPass;
    }

    private static bool LooksLikeTckn(string e)
    {
        string digits = new(e.Where(char.IsDigit).ToArray());
        return digits.Length is 8 or 14 && digits.StartsWith("90", StringComparison.Ordinal) && e.All(c => char.IsDigit(c) || c == '-');
    }
}
