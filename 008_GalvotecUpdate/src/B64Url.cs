/*
 * Converts bytes to and from URL-safe Base64 without padding, restoring '=' before decoding; for
 * example, a 22-character string gets two.
 */
using System.Security.Cryptography;

namespace Galvotec.Update;

public static class B64Url
{
    public static string Encode(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static byte[] Decode(string s)
    {
        var p = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(p.PadRight(p.Length + (4 - p.Length % 4) % 4, '='));
    }
}
