/*
 * Settings for reading scale barcodes. Up to ten rules each pair a Prefixes string with a
 * FormatId, next to one Custom format and a weight ceiling. Every field bound here is checked only
 * by DataAnnotations attributes.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Menu;

public sealed record ScaleBarcodeFormatDto
{
    [Required, StringLength(40)] public string Id { get; init; } = string.Empty;
    [Required, StringLength(80)] public string Name { get; init; } = string.Empty;

    [Range(1, 8)] public int PluLength { get; init; } = 5;
    [Range(1, 8)] public int ValueLength { get; init; } = 5;
    [EnumDataType(typeof(ScaleValueKind))] public ScaleValueKind Value { get; init; }

    [Range(0, 4)] public int ValueDecimals { get; init; } = 3;
    public bool PriceCheckDigit { get; init; }
}

public sealed record ScaleBarcodeRuleDto
{
    /// <summary>
    /// Prefixes is a single string of at most 40 characters, not a list.
    /// </summary>
    [Required, StringLength(40)] public string Prefixes { get; init; } = string.Empty;
    [Required, StringLength(40)] public string FormatId { get; init; } = string.Empty;
}

public sealed record ScaleBarcodeSettingsDto
{
    [CountRange(0, 10)]
    public List<ScaleBarcodeRuleDto> Rules { get; init; } = new();

    public ScaleBarcodeFormatDto Custom { get; init; } = null!;

    /// <summary>
    /// The defaults of 50 kg and 3 decimals both sit inside their declared ranges.
    /// </summary>
    [Range(0.1, 1000)] public decimal MaxWeightKg { get; init; } = 50;
}
