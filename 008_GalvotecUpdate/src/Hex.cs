/*
 * Validates and produces lowercase hex SHA-256 digests. IsSha256 accepts exactly 64 hex digits of
 * either case, and both file hashers stream a shared-read file through SHA-256 with a 64 KiB
 * buffer.
 */
using System.Security.Cryptography;

namespace Galvotec.Update;

public static class Hex
{
    public static bool IsSha256(string? s) => s is { Length: 64 } && s.All(Uri.IsHexDigit);
    public static string Of(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    public static string Sha256File(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        return Of(SHA256.HashData(fs));
    }

    public static async Task<string> Sha256FileAsync(string path, CancellationToken ct)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true);
        return Of(await SHA256.HashDataAsync(fs, ct));
    }
}
