/*
 * Defines the import preview and result records, plus lookups that map each ImportKind to its
 * template column list and a lowercase path segment, and parse that segment back. ImportResultDto
 * embeds the ImportPreviewDto it was built from, so preview counts and rows travel with the final
 * counts.
 */
using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.Import;

/// <summary>Satır bazlı önizleme.</summary>
public sealed record ImportRowDto(
    int RowNumber,
    ImportRowAction Action,
    string Key,
    string Summary,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings);

/// <summary>Dosya için döndürülen önizleme; satırlar, sayaçlar, uyarılar ve notlarla birlikte.</summary>
public sealed record ImportPreviewDto(
    ImportKind Kind,
    string FileName,
    ImportFileFormat Format,
    string Sha256,
    int TotalRows,
    int AddCount,
    int UpdateCount,
    int UnchangedCount,
    int ErrorCount,
    IReadOnlyList<string> Columns,
    IReadOnlyList<ImportRowDto> Rows,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Notes);

public sealed record ImportResultDto(
    ImportKind Kind,
    int Added,
    int Updated,
    int Unchanged,
    int Skipped,
    string Sha256,
    DateTimeOffset At,
    ImportPreviewDto Preview);

/// <summary>Şablon sütunları ve adres parçaları için tek kaynak.</summary>
public static class ImportKinds
{
    public static readonly IReadOnlyList<string> ProductColumns = new[]
    {
        "Kategori", "Ürün adı", "Fiyat", "KDV %", "Kısa kod", "Barkod", "Açıklama", "Mutfak istasyonu", "Aktif",
    };

    public static readonly IReadOnlyList<string> StockItemColumns = new[]
    {
        "Kod", "Ad", "Grup", "Birim", "Tür", "En az", "SKT izle", "Barkod", "Aktif",
    };

    public static readonly IReadOnlyList<string> RecipeColumns = new[]
    {
        "Ürün", "Porsiyon", "Hammadde kodu", "Hammadde adı", "Net miktar", "Birim", "Fire %",
    };

    /// <summary>
    /// Kinds outside the three listed fall back to an empty column list instead of throwing,
    /// whereas Segment throws for the same input.
    /// </summary>
    public static IReadOnlyList<string> Columns(ImportKind kind) => kind switch
    {
        ImportKind.Products => ProductColumns,
        ImportKind.StockItems => StockItemColumns,
        ImportKind.Recipes => RecipeColumns,
        _ => Array.Empty<string>(),
    };

    public static string Segment(ImportKind kind) => kind switch
    {
        ImportKind.Products => "products",
        ImportKind.StockItems => "stock-items",
        ImportKind.Recipes => "recipes",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    public static bool TryParse(string segment, out ImportKind kind)
    {
        // Matching is exact and case-sensitive: "stock-items" gives StockItems, while
        // "Stock-Items" or " recipes" falls to default.
        kind = segment switch
        {
            "products" => ImportKind.Products,
            "stock-items" => ImportKind.StockItems,
            "recipes" => ImportKind.Recipes,
            _ => default,
        };
        // Success is judged by comparing with default(ImportKind), so this only works while the
        // enum's default value is none of the three mapped kinds.
        return kind != default;
    }
}
