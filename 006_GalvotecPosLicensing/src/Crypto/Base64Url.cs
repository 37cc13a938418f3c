/*
 * Converts between bytes and unpadded URL-safe base64 by mapping characters to the standard
 * alphabet and delegating to Convert.
 */
namespace Galvotec.Pos.Licensing.Crypto;

/// <summary>
/// RFC 4648 base64url — unpadded; '+'→'-', '/'→'_'.
/// </summary>
public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> data)
        => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        // Restores padding: 22 characters get "==", and a remainder of 1 can never be valid.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
            case 1: throw new FormatException("invalid base64url length");
        }
        return Convert.FromBase64String(s);
    }
}
