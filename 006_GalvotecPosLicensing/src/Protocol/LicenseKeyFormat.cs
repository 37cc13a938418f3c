namespace Galvotec.Pos.Licensing.Protocol;

/// <summary>Licence key format: 25 letters or digits, written as XXXXX-XXXXX-XXXXX-XXXXX-XXXXX.</summary>
public static class LicenseKeyFormat
{
    /// <summary>
    /// Upper-cases the key and drops spaces and dashes; succeeds only for 25 ASCII letters or digits,
    /// returned in five dash-separated groups of five.
    /// </summary>
    public static bool TryNormalize(string? input, out string normalized)
    {
        var raw = new string((input ?? "").ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        var ok = raw.Length == 25 && raw.All(char.IsAsciiLetterOrDigit);
        normalized = ok ? string.Join('-', Enumerable.Range(0, 5).Select(i => raw.Substring(i * 5, 5))) : "";
        return ok;
    }
}
