using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Şube yönetimi menü/yetki kararı — lisans modülü ve şube yönetim izninden türetilir.
/// </summary>
public sealed record BranchAccess(bool ModuleOn, bool Restricted, bool Manage)
{
    /// <summary>
    /// Uses the cross-branch licence module, not a separate branch module.
    /// </summary>
    public static BranchAccess From(ISessionContext s, ILicenseState license) => new(
        ModuleOn: license.HasModule(LicensedModule.MultiLocation),
        Restricted: license.IsRestricted,
        Manage: s.Has(Permission.BranchManage));

    /// <summary>
    /// Şube modülü lisansta kapalıysa kilitli.
    /// </summary>
    public bool Locked => !ModuleOn;

    /// <summary>
    /// Şube profili düzenleme — BranchManage + !Restricted.
    /// </summary>
    public bool CanEditProfile => ModuleOn && Manage && !Restricted;

    /// <summary>
    /// Menü içe aktarma — BranchManage + !Restricted.
    /// </summary>
    public bool CanImportMenu => ModuleOn && Manage && !Restricted;

    /// <summary>Rapor dışa aktarma — BranchManage.</summary>
    public bool CanExportReport => ModuleOn && Manage;

    /// <summary>
    /// Visibility depends only on Manage, so the section shows while unlicensed and its actions
    /// stay disabled.
    /// </summary>
    public bool ShowSection => Manage;
}
