/*
 * Carries a license state, message and operational and restricted flags; trial, grace,
 * fiscal-link, plan and renewal details are optional, defaulting to false, null or, for
 * IsAccessible, true.
 */
namespace Galvotec.Pos.Contracts.Licensing;

public sealed record LicenseSummaryDto(
    LicenseStateCode State,
    string Message,
    bool IsOperational,
    bool IsRestricted,
    bool IsTrial = false,
    int? TrialDaysLeft = null,
    int? GraceDaysLeft = null,
    bool CanCloseOut = false,
    string? PurchaseUrl = null,
    bool IsAccessible = true,
    bool FiscalLinkClosed = false,
    string? FiscalLinkMessage = null,
    bool IsFreePlan = false,
    string? FiscalDeviceWarning = null,
    string? PlanNotice = null,
    LicenseRenewalDto? Renewal = null);
