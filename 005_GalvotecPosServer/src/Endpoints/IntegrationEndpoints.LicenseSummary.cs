using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Plans;

namespace Galvotec.Pos.Server.Endpoints;

public static partial class IntegrationEndpoints
{
    /// <summary>
    /// The short licence state every client reads (server info, licence check): state, trial and
    /// grace days, fiscal link, plan notice and the dealer renewal.
    /// </summary>
    public static LicenseSummaryDto Summary(ServerLicense license, PlanLimitService limits)
    {
        var s = license.Current;
        var c = s.Capabilities;
        // Close-out is offered only when nothing else is usable and the state still allows it.
        var canUse = c.CanSell || c.CanViewData;
        var link = FiscalLinkInfo(license);
        return new LicenseSummaryDto(
            (LicenseStateCode)s.State, s.Message, s.IsOperational, s.IsRestricted,
            s.IsTrial, s.IsTrial ? s.DaysUntil(s.TrialEndsAt) : null,
            s.State == LicenseState.SubscriptionGrace ? Math.Max(1, s.DaysUntil(s.GraceEndsAt) ?? 1) : null,
            !canUse && c.CanCloseOutWithManagerPin,
            license.TrialPurchaseUrl,
            s.IsAccessible,
            link?.Closed ?? false,
            link is { Closed: true } ? link.Message : null,
            license.IsFreePlan,
            link?.Device?.Warning,
            limits.OrderLimitNotice,
            LicenseRenewal.For(s, license.CloudCommercial, DateTime.UtcNow));
    }

    /// <summary>Terminals the licence allows; 0 without a licence (no cap is applied then).</summary>
    private static int MaxTerminals(LicenseStatus s) => s.License?.MaxTerminals ?? 0;

    /// <summary>The free plan's limits and this month's use; null on a full plan.</summary>
    private static PlanInfoDto? PlanInfo(ServerLicense license, PlanUsage? usage)
    {
        var s = license.Current;
        if (s.Limits is not { } lim)
            return null;
        var now = DateTime.UtcNow;
        var (notice, banner) = usage is null ? (null, null) : PlanLimitService.Banner(lim, usage, now);
        var orders = usage?.OrdersThisMonth ?? 0;
        var hard = lim.HardLimitsActive(now);
        return new PlanInfoDto(
            s.Plan.ToString(), ModuleCatalog.DisplayName(s.Plan), lim.MaxProducts, lim.MonthlyOrderSoftLimit,
            lim.ReportHistoryDays, lim.CloudBackupIntervalDays, lim.QrMenuBasic,
            usage?.ProductCount, usage?.OrdersThisMonth,
            // As PlanLimitService.OrderLimitExceededAsync: strictly above the soft limit.
            OrderLimitExceeded: lim.MonthlyOrderSoftLimit > 0 && orders > lim.MonthlyOrderSoftLimit,
            Notice: notice,
            MonthlyOrderLimit: lim.MonthlyOrderLimit,
            OrderWarnAt: lim.OrderWarnAt,
            HardLimitActive: hard,
            OrderLimitReached: hard && lim.MonthlyOrderLimit > 0 && orders >= lim.MonthlyOrderLimit,
            OrderWarn: lim.MonthlyOrderLimit > 0 && lim.OrderWarnAt > 0 && orders >= lim.OrderWarnAt,
            MaxPrinters: lim.MaxPrinters,
            FullAccessUntil: lim.FullAccessUntil,
            FullAccessDaysLeft: lim.IsFullAccess(now) ? s.DaysUntil(lim.FullAccessUntil) : null,
            OrderLimitHardFrom: lim.OrderLimitHardFrom,
            NextReset: usage?.NextReset?.UtcDateTime,
            Banner: banner);
    }

    /// <summary>
    /// The fiscal link the licence grants and the verdict on the connected device; null when the
    /// licence has no fiscal device module.
    /// </summary>
    private static FiscalLinkDto? FiscalLinkInfo(ServerLicense license)
    {
        var s = license.Current;
        if (s.FiscalLink is not { } link)
            return null;
        var device = license.FiscalDevice;
        var closed = license.FiscalLinkClosed;
        var eDocument = s.License?.FiscalServices?.EDocument;
        return new FiscalLinkDto(
            closed, link.Legacy, link.Basis.ToString(), link.Until, link.Devices,
            eDocument is null or EDocumentServiceStatus.None ? null : eDocument.ToString(),
            closed ? FiscalServiceStrings.LinkClosedAction : null,
            FiscalLinkPolicy.Warning(link, DateTime.UtcNow),
            device.Known
                ? new FiscalDeviceDto(device.Vendor, device.Serial, device.Status?.ToString(), device.Closed,
                    device.DaysLeft, device.GraceUntil, device.Warning)
                : null);
    }
}
