using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>
/// The fiscal module's typed settings.
/// </summary>
public sealed class FiscalSettingsRecord
{
    /// <summary>
    /// Off until an operator picks a device.
    /// </summary>
    public FiscalMode Mode
    {
        get;
        set;
    } = FiscalMode.NoDevice;
    /// <summary>
    /// Vendor and link defaults are in place even while Mode is Off, so choosing a mode alone gives
    /// a complete configuration.
    /// </summary>
    public FiscalVendor Vendor { get; set; } = FiscalVendor.Simulator;

    /// <summary>
    /// Serial by default, which is why PortName and BaudRate carry the connection details out of
    /// the box.
    /// </summary>
    public FiscalConnectionKind Link { get; set; } = FiscalConnectionKind.Serial;

    /// <summary>
    /// Used only when Link is a serial connection; null means no port has been chosen yet.
    /// </summary>
    public string? PortName { get; set; }
    /// <summary>
    /// Serial line speed, 115200 baud unless the settings override it.
    /// </summary>
    public int BaudRate { get; set; } = 115200;

    /// <summary>
    /// Host and Port apply to network links; Port stays null until set, so callers need their own
    /// fallback.
    /// </summary>
    public string? Host { get; set; }
    public int? Port { get; set; }

    /// <summary>
    /// Never null by default, so an empty list means no department mappings rather than missing
    /// settings.
    /// </summary>
    public List<DepartmentMapping> Departments { get; set; } = [];

    /// <summary>
    /// Require a cashier to be logged in at the fiscal printer. Off by default.
    /// </summary>
    public bool RequireCashierLogin { get; set; }

    /// <summary>
    /// Backend-specific tunables as key/value pairs.
    /// </summary>
    public Dictionary<string, string> Extra { get; set; } = [];

    /// <summary>
    /// When the operator acknowledged that this business runs without a fiscal printer.
    /// </summary>
    public DateTimeOffset? NoDeviceAcknowledgedAt { get; set; }

    /// <summary>
    /// Pairs with NoDeviceAcknowledgedAt to record who acknowledged running without a device.
    /// </summary>
    public string? NoDeviceAcknowledgedBy { get; set; }

    /// <summary>Cashier cancel policy.</summary>
    public FiscalCancelPolicy? CancelPolicy { get; set; }
}

/// <summary>
/// The cashier cancel policy.
/// </summary>
public sealed class FiscalCancelPolicy
{
    /// <summary>Only allow cancelling same-day sales. Default on.</summary>
    public bool SameDayOnly { get; set; } = true;

    /// <summary>Require a receipt that proves the sale. Default on.</summary>
    public bool RequireReceiptProof { get; set; } = true;

    /// <summary>Cancels above this gross need owner approval. Default 2000.</summary>
    public decimal OwnerApprovalAbove { get; set; } = 2000m;

    /// <summary>Per-cashier daily cap on cash cancels. 0 = no cap. Default 3.</summary>
    public int DailyCashCancelLimitPerUser { get; set; } = 3;

    /// <summary>Maps the policy to its contract DTO.</summary>
    public FiscalCancelPolicyDto ToDto()
        => new()
        {
            SameDayOnly = SameDayOnly,
            RequireReceiptProof = RequireReceiptProof,
            OwnerApprovalAbove = OwnerApprovalAbove,
            DailyCashCancelLimitPerUser = DailyCashCancelLimitPerUser,
        };

    /// <summary>Clamps: amount rounded to 2 decimals within 0..1,000,000, count 0..100.</summary>
    public static FiscalCancelPolicy From(FiscalCancelPolicyDto d)
        => new()
        {
            SameDayOnly = d.SameDayOnly,
            RequireReceiptProof = d.RequireReceiptProof,
            OwnerApprovalAbove = Math.Clamp(Math.Round(d.OwnerApprovalAbove, 2), 0m, 1_000_000m),
            DailyCashCancelLimitPerUser = Math.Clamp(d.DailyCashCancelLimitPerUser, 0, 100),
        };

}
