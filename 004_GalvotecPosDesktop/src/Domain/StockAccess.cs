/*
 * Turns session permissions and license state into stock-section access decisions and menu
 * entries. StockAccess.From reads each flag once and stores it as a bool, so the record is a
 * snapshot. The derived Can* properties and Menu combine those flags. Menu builds one
 * StockMenuEntry per section through its local Gate function, which applies the module lock
 * uniformly.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Stok menü öğesi: görünürlük, etkinlik, salt-okunur durumu ve kilit nedeni.
/// </summary>
public sealed record StockMenuEntry(
    StockSectionKind Kind,
    bool Visible,
    bool Enabled,
    bool ReadOnly,
    string? LockReason);

/// <summary>
/// Oturum izinlerini ve lisans durumunu Stok menü/yetki kararına dönüştürür.
/// </summary>
public sealed record StockAccess(
    bool ModuleOn, 
    bool Restricted,
    bool AdvancedReportAllowed,
    bool View, bool Manage, bool Count, bool ApproveCount, bool ViewReports)
{
    /// <summary>
    /// ApproveCount comes from CanAttempt, while the other permission flags come from Has.
    /// </summary>
    public static StockAccess From(ISessionContext s, ILicenseState license) =>
        new(
            ModuleOn: license.HasModule(LicensedModule.Inventory),
            Restricted: license.IsRestricted,
            AdvancedReportAllowed: license.CanAdvancedReport,
            View: s.Has(Permission.StockView),
            Manage: s.Has(Permission.StockManage),
            Count: s.Has(Permission.StockCount),
            ApproveCount: s.CanAttempt(Permission.StockApproveCount),
            ViewReports: s.Has(Permission.ViewReports));

    /// <summary>
    /// Nav/menü kapısı — canView, canManage veya canCount.
    /// </summary>
    public bool ShowNav => View || Manage || Count;

    /// <summary>
    /// Stok modülü lisansta kapalıysa kilitli.
    /// </summary>
    public bool Locked => !ModuleOn;

    /// <summary>
    /// Count permission alone is enough to see levels, so counting staff need no View permission.
    /// </summary>
    public bool CanSeeLevels => ModuleOn && (View || Count);

    public bool CanSeeAlerts => ModuleOn && View;

    /// <summary>
    /// A restricted license keeps definitions read-only even for users with Manage.
    /// </summary>
    public bool CanEditDefinitions => ModuleOn && Manage && !Restricted;

    public bool CanCount => ModuleOn && Count;

    /// <summary>
    /// Posting checks only Manage, so unlike definition edits it is not blocked by a restricted
    /// license.
    /// </summary>
    public bool CanPostDocuments => ModuleOn && Manage;
    public bool CanSeeDocuments => ModuleOn && (View || Count);

    /// <summary>Sayım onayı — canApproveCount.</summary>
    public bool CanApproveCount => ModuleOn && ApproveCount;

    /// <summary>Reçete — canView.</summary>
    public bool CanSeeRecipes => ModuleOn && View;

    /// <summary>Tedarikçi — canView.</summary>
    public bool CanSeeSuppliers => ModuleOn && View;

    /// <summary>
    /// All four conditions must hold: with View true but Restricted true, reports are hidden.
    /// </summary>
    public bool CanSeeReports => ModuleOn && View && !Restricted && AdvancedReportAllowed;

    /// <summary>
    /// Cost reports add the ViewReports permission on top of every report condition.
    /// </summary>
    public bool CanSeeCostReports => CanSeeReports && ViewReports;

    public bool CanSeeMovements => CanSeeReports;

    /// <summary>
    /// Stok menü öğeleri; modül kapalıysa her öğe modül kilidi nedeniyle çizilir.
    /// </summary>
    public IReadOnlyList<StockMenuEntry> Menu()
    {
        // When the module is off, this reason replaces each entry's own reason.
        string? lockReason = ModuleOn ? null : Strings.Stk_LockedModule;
        return
        [
            Gate(StockSectionKind.Levels,        View || Count, View || Count),
            Gate(StockSectionKind.QuickPurchase, Manage, Manage, readOnly: !CanPostDocuments),
            Gate(StockSectionKind.Items, View || Count || Manage, View || Count || Manage, readOnly: !CanEditDefinitions),
            Gate(StockSectionKind.Warehouses, View || Count || Manage, View || Count || Manage, readOnly: !CanEditDefinitions),
            Gate(StockSectionKind.Suppliers,     View, View, readOnly: !CanEditDefinitions),
            Gate(StockSectionKind.Recipes,       View, View, readOnly: !CanEditDefinitions),
            Gate(StockSectionKind.Documents,     View || Count || Manage, View || Count || Manage, readOnly: !CanPostDocuments),
            Gate(StockSectionKind.Counts, Count || ApproveCount, Count || ApproveCount, readOnly: !Count),
            Gate(StockSectionKind.Reports,       View, View && !Restricted && AdvancedReportAllowed, reason: Strings.Stk_LockedRestricted),
        ];

        // Visibility depends only on permissions, so a locked module still lists entries, but
        // disabled. For example, with the module on, View true and Restricted true, Reports is
        // visible, disabled and carries Stk_LockedRestricted.
        StockMenuEntry Gate(
            StockSectionKind kind, 
            bool viewerVisible,  
            bool enableGate, 
            bool readOnly = false, 
            string? reason = null)
            => new(kind, Visible: viewerVisible, Enabled: ModuleOn && enableGate, ReadOnly: readOnly,
                LockReason: lockReason ?? (enableGate ? null : reason));
    }
}
