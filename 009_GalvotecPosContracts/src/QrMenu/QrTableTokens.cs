/*
 * Builds and checks signed table tokens of the form code, dot, signature. The eight-character code
 * comes from a table id, and the ten-character signature comes from an HMAC-SHA256 over a fixed
 * prefix plus the code; both use the same 5-bits-per-character alphabet. TryVerify recomputes the
 * signature, while TryParseCode checks only the shape of the code.
 */
using System.Security.Cryptography;
using System.Text;

namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>
/// Masa QR belirteçleri: 8 karakterlik masa kodu + HMAC-SHA256 imzası ("KOD.IMZA").
/// PDF ve web aynı masa kodunu bu sınıfla üretir.
/// </summary>
public static class QrTableTokens
{
    private const string Alphabet = "ABCDEFGHJKMNPQRSTVWXYZ0123456789";
    private const string Domain = "lokmo-table-v1|";
    public const int CodeLength = 8;
    public const int SignatureLength = 10;

    /// <summary>
    /// Five Guid bytes give 40 bits, which is exactly eight 5-bit characters, so no padding occurs.
    /// </summary>
    public static string CodeFor(Guid tableId)
        => Encode(tableId.ToByteArray()[..5], CodeLength);

    public static string Create(ReadOnlySpan<byte> key, string code)
        => code + "." + Signature(key, code);

    public static bool TryVerify(ReadOnlySpan<byte> key, string? token, out string code)
    {
        code = "";
        // A valid token is exactly 8 + 1 + 10 = 19 characters long, with the dot at index 8.
        if (string.IsNullOrEmpty(token) || token!.Length != CodeLength + 1 + SignatureLength || token[CodeLength] != '.')
            return false;
        var c = token[..CodeLength];
        if (!c.All(ch => Alphabet.Contains(ch))) return false;
        var expected = Encoding.ASCII.GetBytes(Signature(key, c));
        var actual = Encoding.ASCII.GetBytes(token[(CodeLength + 1)..]);
        if (!CryptographicOperations.FixedTimeEquals(expected, actual)) return false;
        code = c;
        return true;
    }

    public static bool TryParseCode(string? token, out string code)
    {
        code = "";
        if (string.IsNullOrEmpty(token) || token!.Length < CodeLength) return false;
        // Accepts a bare code or a code followed by a dot; any other string longer than eight
        // characters fails the length check, and the signature is never checked.
        var c = token.Length > CodeLength && token[CodeLength] == '.'
            ? token[..CodeLength] : token;
        if (c.Length != CodeLength || !c.All(ch => Alphabet.Contains(ch))) return false;
        code = c;
        return true;
    }

    private static string Signature(ReadOnlySpan<byte> key, string code)
    {
        Span<byte> mac = stackalloc byte[32];
        HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(Domain + code), mac);
        // Seven MAC bytes give 56 bits, but the loop stops at ten characters, so it uses 50 bits
        // and drops the rest.
        return Encode(mac[..7], SignatureLength);
    }

    private static string Encode(ReadOnlySpan<byte> bytes, int length)
    {
        var sb = new StringBuilder(length);
        var buffer = 0;
        var bits = 0;
        foreach (var value in bytes)
        {
            buffer = (buffer << 8) | value;
            bits += 8;
            while (bits >= 5 && sb.Length < length)
            {
                bits -= 5;
                sb.Append(Alphabet[(buffer >> bits) & 31]);
            }
        }
        if (sb.Length < length && bits > 0)
            sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        // Leftover bits are shifted up to fill one last character, and any remaining shortfall is
        // padded with the first alphabet symbol.
        return sb.ToString().PadRight(length, Alphabet[0]);
    }
}
