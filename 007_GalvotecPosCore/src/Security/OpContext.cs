using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Security;

// İşi yapan kimlik + yetki. Entity metotları bunu alır.
// UserId/UserName = operasyonu FİİLEN yapan (PIN doğrulanan) kullanıcı. Approver =
// PIN'i girilip kimliği doğrulanan yönetici (yoksa null). Hangi
// izin/limit uygulanır: onayda yönetici, değilse kendi — bkz. Require/EffectiveLimits.
public sealed class OpContext
{
    public OpContext(Guid userId, string userName, IEnumerable<Permission> permissions, DateTimeOffset now,
        Guid? deviceId = null, Approver? approver = null, IEnumerable<Permission>? approvalRequiredFor = null,
        RoleLimits? limits = null, decimal compUsedToday = 0)
    {
        UserId = userId;
        UserName = userName;
        // Permissions are copied into a set, so duplicates collapse.
        Permissions = permissions.ToHashSet();
        Now = now;
        DeviceId = deviceId;
        Approver = approver;
        // Null means no permission needs approval.
        ApprovalRequiredFor = (approvalRequiredFor ?? []).ToHashSet();
        Limits = limits ?? RoleLimits.Unlimited;
        CompUsedToday = compUsedToday;
    }

    public Guid UserId { get; }
    public string UserName { get; }
    public IReadOnlySet<Permission> Permissions { get; }
    public DateTimeOffset Now { get; }
    public Guid? DeviceId { get; }
    public Approver? Approver { get; }

    // Onay gerektiren kritik izinler (Settings'ten). Bu izinlerde kullanıcının kendi izni yetmez —
    // yalnız onaycının izni geçer.
    public IReadOnlySet<Permission> ApprovalRequiredFor { get; }

    // Operasyonu YAPAN kullanıcının kendi rol limitleri + o gün kendi verdiği ikram toplamı.
    public RoleLimits Limits { get; }
    public decimal CompUsedToday { get; }

    public bool Has(Permission permission) => Permissions.Contains(permission);

    /// <summary>
    /// For a permission that needs approval, only the approver's permission lets the call pass. The
    /// user's own permission decides only which error is thrown. For any other permission, either
    /// the user or the approver is enough.
    /// </summary>
    public void Require(Permission permission)
    {
        var approverHas = Approver?.Permissions.Contains(permission) ?? false;
        if (ApprovalRequiredFor.Contains(permission))
        {
            // Onay gerektiren kritik işlemde YALNIZ PIN'i girilip kimliği doğrulanan
            // yönetici geçer. Onaysız: izni varsa approval_required; yoksa kendi izin hatası.
            if (approverHas) return;
            if (!Has(permission)) throw new PermissionDeniedException(permission);
            throw new DomainException("approval_required", PermissionNames.DisplayName(permission));
        }
        if (!Has(permission) && !approverHas) throw new PermissionDeniedException(permission);
    }

    // Hem kullanıcının kendi izni hem de onaycı yöneticinin izni gerekir; onaycı yoksa approval_required.
    public void RequireOwnAndApproved(Permission permission)
    {
        // The user's own permission is checked first, so a user without it gets the permission
        // error even when an approver is present.
        if (!Has(permission)) throw new PermissionDeniedException(permission);
        if (Approver?.Permissions.Contains(permission) != true)
            throw new DomainException("approval_required", PermissionNames.DisplayName(permission));
    }

    // Hesap/audit için etkin kişi: onaycı varsa o, yoksa operasyonu yapan.
    public Guid EffectiveApproverId => Approver?.UserId ?? UserId;

    // Etkin limit: onaycı varsa ONUN tavanı, yoksa operasyonu yapanın.
    public RoleLimits EffectiveLimits => Approver?.Limits ?? Limits;

    // Sistem içi otomatik akışlar için bağlam.
    public static OpContext System(DateTimeOffset now) => new(Guid.Empty, "Sistem", PermissionNames.All, now);

    // Galvotec önerilen varsayılan onay gerektiren izinler.
    public static IReadOnlyList<Permission> DefaultSensitivePermissions { get; } =
        [Permission.OrderVoid, Permission.Comp, Permission.ReopenOrder, Permission.RefundPayment, Permission.CloseShift, Permission.StockApproveCount];
}

public static class PermissionNames
{
    /// <summary>
    /// This lists every enum value. The System context is built with this list.
    /// </summary>
    public static IReadOnlyList<Permission> All { get; } = Enum.GetValues<Permission>();

    // Görünen ad arayüz dilinden gelir (perm.X anahtarı).
    public static string DisplayName(Permission permission) => DomainMessages.Get($"perm.{permission}");

    /// <summary>
    /// Matching ignores case. Names that are unknown or undefined numbers are dropped without
    /// error. "orderVoid, x ,," gives {OrderVoid}, and "999" is dropped by IsDefined.
    /// </summary>
    public static HashSet<Permission> Parse(string? csv)
    {
        var result = new HashSet<Permission>();
        if (string.IsNullOrWhiteSpace(csv)) return result;
        foreach (var part in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (Enum.TryParse<Permission>(part, true, out var permission) && Enum.IsDefined(permission))
                result.Add(permission);
        return result;
    }

    /// <summary>
    /// The output is sorted by enum value with duplicates removed.
    /// </summary>
    public static string ToCsv(IEnumerable<Permission> permissions)
        => string.Join(',', permissions.Distinct().OrderBy(p => (int)p).Select(p => p.ToString()));
}
