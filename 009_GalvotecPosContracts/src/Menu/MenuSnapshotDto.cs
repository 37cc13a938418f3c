/*
 * Read-only menu snapshot: version, generation time, currency, and lists of tax rates, categories,
 * products and modifier groups, with optional scale-barcode settings.
 */
namespace Galvotec.Pos.Contracts.Menu;

public sealed record MenuSnapshotDto(
    string Version,
    DateTimeOffset GeneratedAt,
    string Currency,
    IReadOnlyList<TaxRateDto> TaxRates,
    IReadOnlyList<CategoryDto> Categories,
    IReadOnlyList<ProductDto> Products,
    IReadOnlyList<ModifierGroupDto> ModifierGroups,
    ScaleBarcodeSettingsDto? ScaleBarcode = null);
