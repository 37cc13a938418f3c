using Galvotec.Pos.Data.Inventory;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Integration.Licensing;

namespace Galvotec.Pos.Server.Inventory;

/// <summary>Data.PosDbContext için lisans tabanlı stok/reçete gate'i — Data lisans servisini bilmez.</summary>
public sealed class LicenseStockConsumptionPolicy(ServerLicense license) : IStockConsumptionPolicy
{
    /// <summary>
    /// Stock consumption is active only when the license includes the Stock module; recipe use is
    /// gated separately below.
    /// </summary>
    public bool IsEnabled => license.Has(LicenseModule.Inventory);
    public bool RecipesEnabled => license.RecipeCostEnabled;
}
