namespace Galvotec.Pos.Contracts.MultiBranch;

/// <summary>
/// Ortak-menü paketinde şubeye özel fiyat override'ı (ör. "şu şubede bu ürünün
/// fiyatı farklı"). PortionId null ise ürünün tamamı; doluysa tek porsiyon.
/// </summary>
public sealed record CentralPriceOverride
{
    /// <summary>
    /// Must match a branch's code exactly; an override whose code names no branch has nothing to
    /// attach to. Defaults to empty rather than null.
    /// </summary>
    public string BranchCode { get; init; } = string.Empty;   // BranchMapping.BranchCode
    public Guid   ProductId  { get; init; }
    /// <summary>
    /// Null applies the price to the whole product; a value narrows it to one portion, so both
    /// kinds can coexist for the same product.
    /// </summary>
    public Guid?  PortionId  { get; init; }
    /// <summary>
    /// Stored as decimal so prices keep exact base-ten cents, e.g. 12.50 stays 12.50.
    /// </summary>
    public decimal Price     { get; init; }
}

/// <summary>Paket içe aktarma sonucu (özet).</summary>
public sealed record MenuPackageImportResultDto(
    Guid PackageId,
    long Version,
    bool DryRun,
    int CategoriesCreated,
    int CategoriesUpdated,
    int ProductsCreated,
    int ProductsUpdated,
    int ProductsDeactivated,
    int ModifierGroupsCreated,
    int ModifierGroupsUpdated,
    int PriceOverridesApplied,
    IReadOnlyList<string> Warnings);

/// <summary>Bir paketin şubede uygulanmış (ya da iptal edilmiş) geçmiş kaydı.</summary>
public sealed record MenuPackageImportDto(
    Guid Id,
    Guid PackageId,
    long Version,
    DateTimeOffset IssuedAt,
    DateTimeOffset ImportedAt,
    string ImportedByName,
    string KeyId,
    string PayloadSha256,
    string Summary);
