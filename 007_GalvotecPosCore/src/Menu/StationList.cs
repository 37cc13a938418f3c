using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Menu;

public static class StationList
{
    public const int MaxStations = 5;            // Primary dahil
    public const int MaxStoredLength = 170;
    private const char Separator = '|';          // istasyon adı virgül içerebilir

    /// <summary>
    /// Ara istasyon listesi (Primary hariç). <paramref name="primary"/> listedeyse
    /// tekrarını ayıklar.
    /// </summary>
    public static IReadOnlyList<string> Parse(string? stored, string? primary = null)
    {
        // The primary is compared trimmed and case-insensitively, so a stored copy of it is
        // skipped, as are blank entries and duplicates.
        if (string.IsNullOrWhiteSpace(stored)) return new List<string>();
        return stored.Split(Separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => !string.Equals(s, primary?.Trim(), StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// İstasyon listesini (Primary dahil, sırayla) ürüne yazılan modele böler.
    /// Boş liste → (null, null).
    /// </summary>
    public static (string? Primary, string? Extra) Split(IEnumerable<string> stations)
    {
        // Entries are trimmed, blanks dropped and duplicates removed case-insensitively before the
        // limits are checked, keeping the first spelling and order.
        var all = stations.Select(s => s?.Trim() ?? string.Empty)
                          .Where(s => s.Length > 0)
                          .Distinct(StringComparer.OrdinalIgnoreCase)
                          .ToList();
        // At most 5 names, each up to 40 characters and free of "|", since that character
        // separates the stored extras.
        if (all.Count > MaxStations
            || all.Any(n => n.Length > 40 || n.Contains(Separator)))
        {
            throw new DomainException("validation_failed");
        }
        return all.Count == 0
            ? (null, null)
            : (all[0], all.Count == 1 ? null : string.Join(Separator, all.Skip(1)));
    }
}
