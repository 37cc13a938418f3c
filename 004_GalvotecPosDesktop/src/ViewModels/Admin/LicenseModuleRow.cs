/*
 * Record for one licensed module row, exposing localized on/off text derived from IsOn.
 */
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Tek modül satırı.</summary>
public sealed record LicenseModuleRow(LicensedModule Module, string Name, bool IsOn)
{
    public string StateText => IsOn ? Strings.Lic_ModuleOn : Strings.Lic_ModuleOff;
}
