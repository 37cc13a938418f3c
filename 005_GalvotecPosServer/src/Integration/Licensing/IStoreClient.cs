/*
 * Store client that fetches the module catalog and price quotes for one module, a renewal, or an
 * edition upgrade.
 */
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Licensing;

namespace Galvotec.Pos.Server.Integration.Licensing;

public interface IStoreClient
{
    Task<StoreCatalog> GetModulesAsync(CancellationToken ct);
    Task<StoreQuoteDto> GetModuleQuoteAsync(LicenseModule module, CancellationToken ct);
    Task<StoreQuoteDto> GetRenewalQuoteAsync(CancellationToken ct);
    Task<StoreQuoteDto> GetUpgradeQuoteAsync(Edition edition, CancellationToken ct);
}

/// <summary>
/// Capabilities are numbered from one, so the default value zero matches no named member.
/// </summary>
public enum LicenseCapability
{
    Manage = 1,

    AdvancedReport = 2,

    CloseDay = 3,
}
