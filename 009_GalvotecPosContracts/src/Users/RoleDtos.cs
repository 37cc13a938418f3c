using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Users;

/// <summary>
/// Validation-only contract for creating or editing a role; DataAnnotations checks ranges and
/// lengths, so a null limit skips its range check and means no cap.
/// </summary>
public sealed record RoleRequest
{
    [Required, StringLength(60, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    [Required]
    public List<Permission> Permissions { get; init; } = new();

    /// <summary>
    /// Null leaves discounts uncapped; 0 forbids any discount.
    /// </summary>
    [Range(0, 100)]
    public decimal? MaxDiscountPercent { get; init; }

    /// <summary>0 ve üzeri; <c>null</c> = sınırlı değil.</summary>
    [Range(0, 100_000_000)]
    public decimal? DailyCompLimit { get; init; }
}

/// <summary>
/// One entry of the permission catalogue, used to drive the role-editor
/// checkboxes in the clients.
/// </summary>
public sealed record PermissionInfoDto(
    Permission Permission,
    string DisplayName,
    /// <summary>
    /// True when using this permission requires an approval.
    /// </summary>
    bool RequiresApproval);
