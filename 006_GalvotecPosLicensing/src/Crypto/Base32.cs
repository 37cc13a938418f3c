namespace Galvotec.Pos.Licensing.Crypto;

/// <summary>
/// RFC 4648 base32, unpadded (SimpleBase does the coding). Reading ignores case, spaces and the
/// dashes <see cref="Group"/> writes, so typed codes decode as printed.
/// </summary>
public static class Base32
{
    public static string Encode(ReadOnlySpan<byte> data) => SimpleBase.Base32.Rfc4648.Encode(data, padding: false);

    public static bool TryDecode(string? text, out byte[] data)
    {
        var compact = new string((text ?? "").Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        try
        {
            data = SimpleBase.Base32.Rfc4648.Decode(compact);
            return true;
        }
        catch (ArgumentException)
        {
            data = [];
            return false;
        }
    }

    /// <summary>Splits the text into dash-separated blocks of <paramref name="size"/> characters.</summary>
    public static string Group(string text, int size) => string.Join('-', text.Chunk(size).Select(c => new string(c)));
}
