namespace Galvotec.Update;

/// <summary>Paket ve manifest dosya adları/yolları için tek güvenli yol
/// kuralı: ad denetimi, göreli yol denetimi ve kök içinde kalan
/// Combine.</summary>
public static class SafePath
{
    /// <summary>
    /// Windows-invalid characters are added explicitly, so the same names are refused on every OS,
    /// not only where the platform lists them.
    /// </summary>
    private static readonly char[] Invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', ':', '*', '?', '"', '<', '>', '|' }).Distinct().ToArray();

    // Tek dosya adı: boş, nokta/boşlukla biten, "." / ".." ya da geçersiz
    // karakter içeren adlar reddedilir.
    public static bool IsSafeFileName(string? name)
        => !string.IsNullOrWhiteSpace(name)
           && name.Length <= 200
           && name.IndexOfAny(Invalid) < 0
           && name != "." && name != ".."
           && !name.EndsWith('.') && !name.EndsWith(' ');

    /// <summary>
    /// Forward slashes only; each segment must be a safe name, which rules out "..", empty segments
    /// such as "a//b", and leading "/".
    /// </summary>
    public static bool IsSafeRelative(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 400) return false;
        if (path.StartsWith('/') || path.Contains('\\')) return false; // yalnız manifestteki sabit yol kuralı
        return path.Split('/').All(IsSafeFileName);
    }

    public static string Combine(string root, string relative)
    {
        if (!IsSafeRelative(relative)) throw new UpdateRejectedException("bad_files", "Güvensiz yol: " + relative);
        // The trailing separator keeps a sibling like "root2" from passing the prefix check for
        // "root".
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(rootFull, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Re-checks containment after full-path resolution as a second guard beyond
        // IsSafeRelative.
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new UpdateRejectedException("bad_files", "Kök dışına çıkan yol: " + relative);
        return full;
    }
}
