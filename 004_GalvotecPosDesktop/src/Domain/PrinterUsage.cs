using Galvotec.Pos.Contracts.Menu;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Seçili yazıcılara kaç ürün ve kategori bağlı, düzeni kaydetmeden önce söylenir.
/// </summary>
public static class PrinterUsage
{
    /// <summary>
    /// Verilen istasyonlardan birine basılan ürün ve kategori sayısı.
    /// </summary>
    public static (int Products, int Categories) Count(
        IEnumerable<ProductDto> products,
        IEnumerable<CategoryDto> categories,
        IReadOnlyCollection<string> stations)
    {
        // Station names are compared ignoring case, for both categories and products.
        var assigned = stations.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The categories are listed once before the query below reads them.
        var categoryList = categories.ToList();

        // Kategorinin alanı: kendi alanı + ek istasyonları. Kendi alanı olmayan ürün kategorisine bakar.
        var inGroup = categoryList
            .Where(c => Stations(c.KitchenStation, c.ExtraStations).Any(assigned.Contains))
            .Select(c => c.Id)
            .ToHashSet();

        // A product with its own station is counted only by its own stations and never through its
        // category.
        var withProduct = products.Count(p => string.IsNullOrWhiteSpace(p.KitchenStation)
            ? inGroup.Contains(p.CategoryId)
            : Stations(p.KitchenStation, p.ExtraStations).Any(assigned.Contains));
        // Categories are counted whether or not they have products; a product is counted at most
        // once even when several stations match.
        return (withProduct, inGroup.Count);
    }

    /// <summary>
    /// Extra stations count only when a main station is set; with no main station the list is
    /// empty, even if extras exist.
    /// </summary>
    internal static IEnumerable<string> Stations(string? main, IReadOnlyList<string>? extras) =>
        string.IsNullOrWhiteSpace(main) ? [] : extras is null ? [main] : extras.Prepend(main);
}
