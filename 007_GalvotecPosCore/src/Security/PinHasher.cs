/*
 * Turns a PIN of 4 to 8 ASCII digits into a salted PBKDF2-SHA256 string, and checks a PIN against
 * such a string. Hash validates the format, draws a random salt, derives the hash and joins the
 * version, iteration count, salt and hash with dots. Verify reads the iteration count and hash
 * length back from the stored string, so hashes made with other iteration counts still verify.
 */
using System.Linq;
using System.Security.Cryptography;
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Security;

/// <summary>
/// PIN erişimi PBKDF2-SHA256 (10.000 iterasyon, 16 bayt tuz) ile özet olarak tutulur.
/// Format: "v1.{iterasyon}.{tuzBase64}.{özetBase64}" — ham PIN DB'ye ASLA yazılmaz.
/// </summary>
public static class PinHasher
{
    public const int DefaultIterations = 10_000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    public static void ValidateFormat(string pin)
    {
        // For example, "0123" passes, while "12a4" and "123" throw PinInvalidFormat.
        if (pin is null || pin.Length is < 4 or > 8 || !pin.All(char.IsAsciiDigit))
            throw new DomainException(AppErrors.PinInvalidFormat);
    }

    public static string Hash(string pin, int iterations = DefaultIterations)
    {
        ValidateFormat(pin);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(pin, salt, iterations, HashAlgorithmName.SHA256, HashSize);
        return $"v1.{iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string pin, string stored)
    {
        // Verify does not call ValidateFormat; for empty input or a string not shaped as four
        // dot-separated parts starting with "v1", it returns false instead of throwing.
        if (string.IsNullOrEmpty(pin) || string.IsNullOrEmpty(stored)) return false;
        var parts = stored.Split('.');
        if (parts.Length != 4 || parts[0] != "v1" || !int.TryParse(parts[1], out var iterations))
            return false;
        try
        {
            var salt = Convert.FromBase64String(parts[2]);
            var expected = Convert.FromBase64String(parts[3]);
            // The output length follows the stored hash, not HashSize.
            var actual = Rfc2898DeriveBytes.Pbkdf2(pin, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
            return CryptographicOperations.FixedTimeEquals(actual, expected); // zamanlama sızıntısı yok
        }
        catch (FormatException)
        {
            return false; // bozuk satır — sessizce reddet
        }
    }
}
