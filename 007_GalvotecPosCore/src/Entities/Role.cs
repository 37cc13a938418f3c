using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Entities;

/// <summary>
/// Rol + izin seti. Yetki KODDA değil, veride tanımlanır (değiştirilebilir/yeni rol eklenebilir).
/// Sistem rolü Yönetici yedek erişimi olarak en az ManageUsers + ManageSettings içerir.
/// </summary>
public sealed class Role : Entity
{
    /// <summary>Yönetici onayı gerektiren hassas izinler.</summary>
    public static readonly IReadOnlySet<Permission> ManagerialPermissions =
        new HashSet<Permission>(
        [
            Permission.ManageSettings, Permission.ManageUsers, Permission.ManageMenu,
            Permission.ManageCampaigns, Permission.BranchManage, Permission.StockManage,
            Permission.StockApproveCount, Permission.RefundPayment, Permission.ReopenOrder,
            Permission.OrderVoid, Permission.Comp
        ]);

    /// <summary>
    /// Cached parse of PermissionsCsv; built lazily after loading from storage and replaced by
    /// SetPermissions.
    /// </summary>
    private HashSet<Permission>? _permissions;

    // Kalıcı sütun: izin adlarının CSV'si (PermissionNames ile okunur/yazılır).
    private string PermissionsCsv { get; set; } = string.Empty;

    /// <summary>
    /// Parameterless constructor for materialisation; Name and permissions are filled from storage.
    /// </summary>
    private Role()
    {
        Name = string.Empty;
    }

    public Role(
        string name,
        IEnumerable<Permission> permissions,
        bool isSystem = false,
        decimal? maxDiscountPercent = null,
        decimal? dailyCompLimit = null)
    {
        Name = RequireText(name, AppErrors.NameRequired);
        IsSystem = isSystem;
        // SetPermissions runs after IsSystem is set so a system role gets its forced permissions
        // at creation.
        SetPermissions(permissions);
        SetLimits(maxDiscountPercent, dailyCompLimit);
    }

    public string Name { get; private set; }
    public bool IsSystem { get; private set; }

    public IReadOnlySet<Permission> Permissions => _permissions ??= PermissionNames.Parse(PermissionsCsv);

    /// <summary>Rol başına ürün indirim tavanı % 0..100 (NULL = 100).</summary>
    public decimal? MaxDiscountPercent { get; private set; }
    /// <summary>Günlük ikram limiti (NULL = sınırsız).</summary>
    public decimal? DailyCompLimit { get; private set; }

    /// <summary>İndirim tavanı + günlük ikram limiti.</summary>
    public RoleLimits Limits => new(MaxDiscountPercent, DailyCompLimit);

    public void Rename(string name) => Name = RequireText(name, AppErrors.NameRequired);

    public void SetPermissions(IEnumerable<Permission> permissions)
    {
        // Undefined enum values are dropped and duplicates collapse in the set before it is
        // stored.
        var set = permissions.Where(p => Enum.IsDefined(p)).ToHashSet();
        // A system role always keeps ManageUsers and ManageSettings, whatever the caller passes,
        // so it cannot remove its own admin access.
        if (IsSystem)
        {
            set.Add(Permission.ManageUsers);   // Yönetici asla kilitlenmez
            set.Add(Permission.ManageSettings);
        }
        _permissions = set;
        // The cache and the persisted CSV are set together so they never disagree within this
        // instance.
        PermissionsCsv = PermissionNames.ToCsv(set);
    }

    public void SetLimits(decimal? maxDiscountPercent, decimal? dailyCompLimit)
    {
        // Null is allowed and means no cap; 0 and 100 are both accepted.
        if (maxDiscountPercent is < 0 or > 100)
            throw new DomainException(AppErrors.PercentInvalid);
        if (dailyCompLimit is < 0)
            throw new DomainException(AppErrors.AmountInvalid);
        MaxDiscountPercent = maxDiscountPercent;
        // The comp limit is stored rounded by MoneyMath.Round; the discount percent is stored as
        // given.
        DailyCompLimit = dailyCompLimit.HasValue ? MoneyMath.Round(dailyCompLimit.Value) : null;
    }

    public bool Has(Permission permission) => Permissions.Contains(permission);

    /// <summary>Yönetici onayı gereken en az bir izin var mı (sistem rolü dahil).</summary>
    public bool IsManagerial => IsSystem || Permissions.Overlaps(ManagerialPermissions);
}
