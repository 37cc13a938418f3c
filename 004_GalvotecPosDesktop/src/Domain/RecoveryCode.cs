using System.Security.Cryptography;
using System.Text;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Yedek kurtarma kodu üretimi. Sunucu/Setup.RecoveryCode ile aynı biçimde; bu kopya,
/// kodu "Dosyaya kaydet / Yazdır" anında ÜRETMEK için gerekiyor (kurulum cevabı yok).
/// </summary>
public static class RecoveryCode
{
    /// <summary>
    /// The alphabet has 31 symbols. It leaves out 0, 1, I, L and O so that a handwritten code
    /// cannot be misread. The server must accept exactly the same set.
    /// </summary>
    private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

    public const int Groups = 6;
    public const int GroupLength = 4;

    /// <summary>
    /// This produces 6 groups of 4 characters joined by dashes, which is 29 characters in total.
    /// Each character comes from the cryptographic RNG, and GetInt32 picks from the alphabet with
    /// even odds.
    /// </summary>
    public static string Generate()
    {
        var chars = new char[Groups * GroupLength];
        for (var i = 0; i < chars.Length; i++)
        {
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }

        // The capacity is 24 characters plus 5 dashes, so the builder never has to grow.
        var result = new StringBuilder(chars.Length + Groups - 1);
        for (var group = 0; group < Groups; group++)
        {
            if (group > 0)
            {
                result.Append('-');
            }

            result.Append(chars, group * GroupLength, GroupLength);
        }

        return result.ToString();
    }

    /// <summary>Kod, üretilen kurtarma kodu biçiminde mi? (Sunucudaki kuralla aynı.)</summary>
    public static bool IsGenerated(string? code)
    {
        // The length check rejects a wrong input cheaply before splitting: 6 × (4 + 1) − 1 = 29.
        // The check is case-sensitive, so a code typed in lowercase is rejected.
        if (code is null || code.Length != Groups * (GroupLength + 1) - 1)
        {
            return false;
        }

        var parts = code.Split('-');
        return parts.Length == Groups && parts.All(p => p.Length == GroupLength && p.All(c => Alphabet.Contains(c)));
    }

    /// <summary>Kodu, tireleri koruyarak gizli gösterir.</summary>
    public static string Mask(string? code) =>
        string.IsNullOrEmpty(code) ? string.Empty : string.Concat(code.Select(c => c == '-' ? '-' : '•'));
}
