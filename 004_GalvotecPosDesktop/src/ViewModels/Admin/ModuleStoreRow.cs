/*
 * Holds one licensed module's store card data as plain values, with an open/closed label derived
 * from Enabled.
 */
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Mağaza modül kartı — arayüzden bağımsız veri.</summary>
public sealed record ModuleStoreRow(
    LicensedModule Module, string Name, string Description,
    string PriceText, bool Enabled, bool Purchasable)
{
    public string StatusText => Enabled ? "Açık" : "Kapalı";
}
