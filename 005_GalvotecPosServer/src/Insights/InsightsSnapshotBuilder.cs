/*
 * Turns end-of-day report data, cash sessions and delivery relay state into insights snapshot
 * records for the current branch. The public entry points delegate to their "with extras"
 * counterparts and keep only the snapshot part. The static mappers copy report DTOs into insights
 * contracts, merging or trimming rows where needed. Staff entries are keyed by a SHA-256 hash of
 * the branch key and the user id, so the raw user id is not used as the key and the same user gets
 * a different key in each branch.
 */
using System.Security.Cryptography;
using System.Text;
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Galvotec.Pos.Delivery.Relay;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Delivery;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Inventory;
using Galvotec.Pos.Server.Reports;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Insights;

public sealed partial class InsightsSnapshotBuilder
{
    public const int TopProductCount = 20;
    /// <summary>
    /// Not read by any of the members below.
    /// </summary>
    public const int MaxStaff = 50;

    private readonly PosDbContext _db;
    private readonly ReportService _reports;
    private readonly BusinessClock _clock;
    private readonly SettingsCache _settings;
    private readonly ServerLicense _license;
    private readonly InventoryQueries _inventory;
    private readonly TimeProvider _time;
    /// <summary>
    /// Used to look up IDeliveryRelay at call time; a missing registration is reported as disabled
    /// delivery health rather than failing.
    /// </summary>
    private readonly IServiceProvider _services;
    /// <summary>
    /// Nullable and defaulted in the constructor, so the builder can be created without registered
    /// insights options.
    /// </summary>
    private readonly IOptions<InsightsOptions>? _options;

    public InsightsSnapshotBuilder(
        PosDbContext db,
        ReportService reports,
        BusinessClock clock,
        SettingsCache settings,
        ServerLicense license,
        InventoryQueries inventory,
        TimeProvider time,
        IServiceProvider services,
        IOptions<InsightsOptions>? options = null)
    {
        _db = db;
        _reports = reports;
        _clock = clock;
        _settings = settings;
        _license = license;
        _inventory = inventory;
        _time = time;
        _services = services;
        _options = options;
    }

    public async Task<InsightsLiveSnapshot> BuildLiveAsync(InsightsFiscalHealth fiscal, CancellationToken ct)
    {
        // Calls BuildLiveWithExtrasAsync and discards everything except the Live snapshot.
        return (await BuildLiveWithExtrasAsync(fiscal, ct)).Live;
    }

    public async Task<InsightsDayClose?> BuildDayCloseAsync(DateOnly day, CancellationToken ct)
    {
        var result = await BuildDayCloseWithExtrasAsync(day, ct);
        // A missing day-close result becomes null rather than an empty close.
        return result.HasValue ? result.Value.Close : null;
    }

    /// <summary>
    /// Line and order discounts are added into one DiscountTotal. The dismissed and untransferred
    /// pre-order blocks are each fetched twice, once for the count and once for the total.
    /// </summary>
    internal static InsightsSales MapSales(EndOfDayReportDto eod)
    {
        return new InsightsSales
        {
            ClosedOrderCount = eod.ClosedOrderCount,
            CancelledOrderCount = eod.CancelledOrderCount,
            GuestCount = eod.GuestCount,
            GrossSales = eod.GrossSales,
            DiscountTotal = eod.LineDiscountTotal + eod.OrderDiscountTotal,
            CompTotal = eod.CompTotal,
            ServiceChargeTotal = eod.ServiceChargeTotal,
            NetSales = eod.NetSales,
            TaxTotal = eod.TaxTotal,
            NetSalesExcludingTax = eod.NetSalesExcludingTax,
            VoidedTotal = eod.VoidedTotal,
            CompCount = eod.CompCount,
            VoidedLineCount = eod.VoidedLineCount,
            AverageTicket = eod.AverageTicket,
            SaleCount = eod.SaleCount,
            DismissedPreOrderCount = ClosingReconciliationDaoHelpers.DismissedBlock(eod).Count,
            DismissedPreOrderTotal = ClosingReconciliationDaoHelpers.DismissedBlock(eod).Total,
            UntransferredPreOrderCount = ClosingReconciliationDaoHelpers.UntransferredBlock(eod).Count,
            UntransferredPreOrderTotal = ClosingReconciliationDaoHelpers.UntransferredBlock(eod).Total,
        };
    }

    /// <summary>
    /// Rows sharing the same payment Type are merged. For example, two Card rows with counts 3 and
    /// 2 and amounts 10 and 5 become one Card row with count 5 and amount 15.
    /// </summary>
    private static List<BranchPaymentTotal> MapPaymentTotals(EndOfDayReportDto eod)
    {
        return eod.ByPaymentType
            .GroupBy(p => p.Type)
            .Select(g => new BranchPaymentTotal
            {
                Type = g.Key,
                Count = g.Sum(x => x.Count),
                Amount = g.Sum(x => x.Amount),
            })
            .ToList();
    }

    private static List<InsightsOrderTypeTotal> MapOrderTypes(EndOfDayReportDto eod)
    {
        return eod.ByOrderType
            .Select(o => new InsightsOrderTypeTotal
            {
                Type = o.Type,
                OrderCount = o.OrderCount,
                Amount = o.Amount,
            })
            .ToList();
    }

    private static InsightsCashRegister MapCashRegister(CashSessionSummaryDto session)
    {
        return new InsightsCashRegister
        {
            Name = session.RegisterName,
            Status = session.Status,
            OpeningCash = session.OpeningCash,
            CashSales = session.CashSales,
            ExpectedCash = session.ExpectedCash,
            CountedCash = session.CountedCash,
            Difference = session.Difference,
        };
    }

    /// <summary>
    /// CentralProductId stays null when the product has no entry in the central id map.
    /// </summary>
    private static BranchProductSales MapProductSales(ProductSalesLineDto line, Dictionary<Guid, Guid> centralIds)
    {
        return new BranchProductSales
        {
            ProductId = line.ProductId,
            CentralProductId = centralIds.TryGetValue(line.ProductId, out var centralId) ? centralId : null,
            Name = line.ProductName,
            Quantity = line.Quantity,
            Amount = line.Amount,
        };
    }

    /// <summary>
    /// The three order types with their own channel map straight through. Any other type is matched
    /// by substring against the lowercased platform name, and the first match wins. A null platform
    /// is replaced with a fixed fallback before matching, and no match gives Other.
    /// </summary>
    internal static InsightsChannel ResolveChannel(OrderType type, string? platform)
    {
        switch (type)
        {
            case OrderType.DineIn:
                return InsightsChannel.DineIn;
            case OrderType.TakeAway:
                return InsightsChannel.Takeaway;
            case OrderType.Delivery:
                return InsightsChannel.Delivery;
            default:
                var source = (platform ?? aua.ezu.cL()).ToLowerInvariant();
                if (source.Contains(aua.ezu.TL()))
                    return InsightsChannel.PlatformA;
                if (source.Contains(aua.ezu.Tl()))
                    return InsightsChannel.PlatformB;
                if (source.Contains(aua.ezu.TM()))
                    return InsightsChannel.PlatformC;
                if (source.Contains(aua.ezu.Tm()))
                    return InsightsChannel.PlatformD;
                return InsightsChannel.Other;
        }
    }

    private string GetBranchKey()
    {
        // The location id is preferred, then the tenant id, then Guid.Empty when there is no
        // license or neither id is set.
        var license = _license.Current.License;
        var id = license?.LocationId ?? license?.TenantId ?? Guid.Empty;
        return id.ToString(aua.ezu.FA());
    }

    /// <summary>
    /// Rates are sorted in ascending order and capped at TopProductCount (20), so only the 20
    /// lowest rates are kept.
    /// </summary>
    internal static List<BranchTaxRateTotal> MapTaxRates(EndOfDayReportDto eod)
    {
        return eod.ByTaxRate
            .OrderBy(t => t.RatePercent)
            .Take(TopProductCount)
            .Select(t => new BranchTaxRateTotal
            {
                RatePercent = t.RatePercent,
                BaseExcludingTax = t.NetAmount,
                Tax = t.TaxAmount,
            })
            .ToList();
    }

    /// <summary>
    /// Covers every user found in either map, each once. A user who only has a shift start gets a
    /// default extra. ShiftStartedAt on the copy is always taken from shiftStarts, so it is null
    /// when no shift start is recorded.
    /// </summary>
    private Dictionary<string, InsightsStaffExtra> BuildStaffExtras(
        Dictionary<Guid, InsightsStaffExtra> byUser,
        Dictionary<Guid, DateTimeOffset> shiftStarts)
    {
        var branchKey = GetBranchKey();
        var result = new Dictionary<string, InsightsStaffExtra>();
        foreach (var userId in byUser.Keys.Concat(shiftStarts.Keys).Distinct())
        {
            var extra = byUser.GetValueOrDefault(userId) ?? new InsightsStaffExtra();
            result[HashStaffId(branchKey, userId)] = extra with
            {
                ShiftStartedAt = shiftStarts.TryGetValue(userId, out var started) ? started : null,
            };
        }
        return result;
    }

    internal static string HashStaffId(string branchKey, Guid userId)
    {
        var input = aua.ezu.TN() + branchKey + aua.ezu.GD() + userId.ToString(aua.ezu.FA());
        // SHA-256 yields 64 lowercase hex characters; only the first 32 (128 bits) are kept.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(input))).Substring(0, 32);
    }

    private InsightsDeliveryHealth GetDeliveryHealth()
    {
        var relay = _services.GetService<IDeliveryRelay>();
        // Delivery counts as disabled if no relay is registered, the relay is not running, or the
        // license lacks the Delivery module.
        if (relay == null || !relay.IsRunning || !_license.Has(LicenseModule.Delivery))
            return new InsightsDeliveryHealth { Status = InsightsHealthStatus.Disabled };

        // Connected with a pending outbox above TopProductCount is a warning, so 21 pending gives
        // Warning and 20 gives Ok. Disconnected is an error, and any other state is a warning.
        var status = relay.State switch
        {
            RelayConnectionState.Disconnected => InsightsHealthStatus.Error,
            RelayConnectionState.Connected => relay.PendingOutbox > TopProductCount
                ? InsightsHealthStatus.Warning
                : InsightsHealthStatus.Ok,
            _ => InsightsHealthStatus.Warning,
        };

        // PendingOutbox is filled in only here; the disabled result leaves it at its default.
        return new InsightsDeliveryHealth { Status = status, PendingOutbox = relay.PendingOutbox };
    }
}
