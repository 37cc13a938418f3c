namespace Galvotec.Update;

/// <summary>
/// Sürüm metinleri: iki ila dört sayısal parça ("1.0", "1.0.19", dosya sürümü "1.0.19.0").
/// Eksik parça 0 sayılır, böylece "1.0.19" ile "1.0.19.0" aynı sürümdür.
/// </summary>
public static class UpdateVersion
{
    public static bool IsValid(string? version) => Parse(version) is not null;

    /// <summary>Three parts, a fourth only when it is not 0; an invalid text comes back unchanged.</summary>
    public static string Normalize(string version)
    {
        var v = Parse(version);
        if (v is null) return version;
        return v[3] == 0 ? $"{v[0]}.{v[1]}.{v[2]}" : $"{v[0]}.{v[1]}.{v[2]}.{v[3]}";
    }

    /// <summary>A null or invalid version sorts below every valid one; two of them are equal.</summary>
    public static int Compare(string? a, string? b)
    {
        var x = Parse(a);
        var y = Parse(b);
        if (x is null || y is null) return (x is null ? 0 : 1) - (y is null ? 0 : 1);
        for (var i = 0; i < 4; i++)
            if (x[i] != y[i]) return x[i].CompareTo(y[i]);
        return 0;
    }

    private static int[]? Parse(string? version)
    {
        if (string.IsNullOrEmpty(version)) return null;
        var parts = version.Split('.');
        if (parts.Length is < 2 or > 4) return null;
        var result = new int[4];
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length is 0 or > 9 || !parts[i].All(char.IsAsciiDigit)) return null;
            result[i] = int.Parse(parts[i], System.Globalization.CultureInfo.InvariantCulture);
        }
        return result;
    }
}
