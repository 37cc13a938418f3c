using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Settings;

/// <summary>Uygulama ayarları.</summary>
public sealed record SettingsDto(
    [Required, StringLength(200)] string RestaurantName,
    [Required, StringLength(3, MinimumLength = 3)] string CurrencyCode,
    bool ServiceChargeEnabled,
    decimal DefaultServiceChargePercent,
    [Range(0, 23)] int BusinessDayStartHour,
    bool RequireOpenCashSessionForPayment,
    [Required, StringLength(100)] string DefaultRegisterName,
    [StringLength(500)] string ReceiptHeader,
    [StringLength(500)] string ReceiptFooter,
    [Range(0, 365)] int PinMaxAgeDays,
    IReadOnlyList<Permission> ApprovalRequiredPermissions,
    string? ClosingTime = null,
    bool StockAdjustNeedsApproval = false);
