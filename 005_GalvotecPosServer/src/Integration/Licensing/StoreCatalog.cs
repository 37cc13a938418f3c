/*
 * Models a catalog of license modules, each with an optional net annual price and a gross price.
 */
using Galvotec.Pos.Licensing;

namespace Galvotec.Pos.Server.Integration.Licensing;

public sealed record StoreCatalogItem(
    LicenseModule Module,
    string DisplayName,
    string Description,
    decimal? AnnualPrice,
    string Currency,
    decimal? AnnualPriceGross = null)
{
    public const decimal VatRate = 0.20m;
    /// <summary>
    /// An explicit gross price wins; otherwise net times 1.20 is rounded to cents, so 9.99 gives
    /// 11.99.
    /// </summary>
    public decimal? Gross => AnnualPriceGross ?? (AnnualPrice is { } n ? Math.Round(n * (1 + VatRate), 2, MidpointRounding.AwayFromZero) : null);
}

public sealed record StoreCatalog(IReadOnlyList<StoreCatalogItem> Items, string Currency);
