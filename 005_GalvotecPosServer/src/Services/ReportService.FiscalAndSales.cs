using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Server.Integration.Fiscal;
using Microsoft.EntityFrameworkCore;
using FiscalReportModel = Galvotec.Pos.Fiscal.Models.FiscalReport;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// The all-day REPORT endpoints:
/// <list type="bullet">
///   <item>day status + day close;</item>
///   <item>fiscal reports (X any number of times, Z money-locked to once per day);</item>
///   <item>report history: day close list / reprint, fiscal list;</item>
///   <item>date-range sales reports — product and user breakdowns.</item>
/// </list>
///
/// <b>Every read here is trial-aware</b>. A trial order only counts while THIS DEVICE'S
/// local trial has not expired — once it has, trial orders are excluded at read time, so an
/// expired install always sees only real sales.
/// </summary>
public sealed partial class ReportService
{
    private static readonly SemaphoreSlim _serialGate = new(1, 1);

    public static readonly TimeSpan FiscalProbeBudget = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan AutoCloseBudget = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan CloseJoinBudget = TimeSpan.FromSeconds(8);

    /// <summary>Count of the day's orders — powers the "all orders paid" check. A voided order never
    /// needs settling, so it's excluded; a trial order is excluded unless this device is still in
    /// its trial.</summary>
    private Task<int> PaidCheckCountAsync(DateOnly day, CancellationToken ct) =>
        _db.Orders.AsNoTracking()
            .CountAsync(o => o.BusinessDate == day
                      && (o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyPaid)
                      && (_license.Current.IsTrial || !o.IsTrialSale), ct);

    /// <summary>Till registers holding an open session for <paramref name="day"/>.</summary>
    private Task<List<string>> OpenRegisterNamesAsync(DateOnly day, CancellationToken ct) =>
        _db.CashRegisterSessions.AsNoTracking()
            .Where(s => s.BusinessDate == day && s.Status == CashSessionStatus.Open)
            .Select(s => s.RegisterName)
            .ToListAsync(ct);

    // ── fiscal reports (X sürekli, Z yalnız bir kez) ──────────

    /// <summary>
    /// The mid-day X fiscal report. Runs under the device identity (a printer operation); a fiscal
    /// failure throws DomainException → a readable error in the client over the hub.
    /// </summary>
    public async Task<FiscalReportDto> FiscalXReportAsync(CancellationToken ct)
    {
        // The context is built for the device identity, not the calling user, because an X report
        // is a printer operation. The permission check below still runs against that device
        // context.
        var ctx = await _contexts.CreateAsync(ConfigSecurityCatalog.DeviceActor, false, ct);
        ctx.Require(Permission.ViewReports);

        // WaitAsync only stops this caller waiting when ct is cancelled. The X run already started
        // keeps going on the printer side, so a cancelled request can still print a report.
        var outcome = await _reports.RunXAsync(ctx).WaitAsync(ct);
        // Busy and NotConfigured get their own messages so the client can tell "retry shortly"
        // apart from "set up the printer". Every other failure gets the generic message, with the
        // printer's detail passed as the second argument.
        if (!outcome.Success)
            throw new DomainException(
                outcome.Kind == FiscalOutcomeKind.Busy ? "Another report is already in progress — try again in a moment."
                : outcome.Kind == FiscalOutcomeKind.NotConfigured ? "Fiscal printer is not configured for this store."
                : "The fiscal X report could not be read.",
                outcome.Error ?? "no detail");

        // The outcome's Z number is only a fallback. ToDto prefers the number inside the report
        // whenever a report is present, and 0 is used only when neither has one.
        return ToDto(outcome.Report, isZ: false, outcome.ZNo ?? 0, null, outcome.EkuNo);
    }

    /// <summary>Reads a stored fiscal report; blank or malformed JSON gives null.</summary>
    internal static FiscalReportModel? Deserialize(string? json)
    {
        // Blank input returns null before parsing, because JsonSerializer would throw on an empty
        // string.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<FiscalReportModel>(json, PosJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Maps a fiscal report to its DTO. Without a report the totals are zero and the time is
    /// <paramref name="fallbackTime"/> (or now).</summary>
    private static FiscalReportDto ToDto(FiscalReportModel? report, bool isZ, int zNo, string? source, string? ekuNo,
        DateTimeOffset? fallbackTime = null)
    {
        var totals = report?.Totals;
        // Missing breakdowns become empty lists, never null, so the DTO always carries a list for
        // VAT and payments.
        var vats = (totals?.VatBreakdown ?? Array.Empty<VatTotal>())
            .Select(v => new FiscalVatTotalDto(v.Rate, v.DepartmentNo, v.GrossAmount, v.VatAmount))
            .ToList();
        var payments = (totals?.Payments ?? Array.Empty<PaymentTotal>())
            .Select(p => new FiscalPaymentTotalDto(p.Type.ToString(), p.Label, p.Amount))
            .ToList();
        // Without a report, the timestamp is the caller's fallback time, or else the current local
        // time. This means a stored row whose JSON failed to parse shows when it was read, not
        // when it was printed.
        var timestamp = report is null ? fallbackTime ?? DateTimeOffset.Now : report.Timestamp;

        // Report values always win over the arguments. For example, zNo and the fallback time are
        // only used when report is null, which happens with blank or unreadable stored JSON.
        return new FiscalReportDto(
            isZ,
            report?.ZNo ?? zNo,
            source,
            ekuNo,
            report?.ReceiptCount ?? 0,
            report?.VoidCount ?? 0,
            report?.VoidTotal ?? 0m,
            totals?.Total ?? 0m,
            totals?.VatTotal ?? 0m,
            totals?.DiscountTotal ?? 0m,
            vats,
            payments,
            timestamp);
    }

    // ── date-range sales reports ─────────────────────────────────

    /// <summary>Resolves a requested range, capped at <see cref="MaxRangeDays"/>.</summary>
    private Task<(DateOnly From, DateOnly To)> ResolveRangeAsync(
        DateOnly? from, DateOnly? to, CancellationToken ct) => ResolveRangeAsync(to, from, MaxRangeDays, ct);

    /// <summary>Loads the orders of a business-date window with their lines and payments — the raw
    /// material every report reads. AsNoTracking, split queries (three entity families per order).</summary>
    private Task<List<Order>> LoadOrdersAsync(DateOnly from, DateOnly to, CancellationToken ct) =>
        _db.Orders.AsNoTracking()
            .Include(o => o.Lines)
            .Include(o => o.Payments)
            .Where(o => o.BusinessDate >= from && o.BusinessDate <= to
                && (o.Status == OrderStatus.Closed || o.Status == OrderStatus.Closed)
                && (_license.Current.IsTrial || !o.IsTrialSale))
            .AsSplitQuery()
            .ToListAsync(ct);

    /// <summary>Product performance over a range — "Ürün" tab. A voided order contributed nothing
    /// (never a sale, never a refund). A null range defaults to today..today.</summary>
    public async Task<ProductSalesReportDto> ProductSalesAsync(
        DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        // An open range is filled in and capped by the shared resolver, so the orders and returns
        // queries below always get concrete bounds within MaxRangeDays.
        var (f, t) = await ResolveRangeAsync(from, to, ct);
        // Only Closed and Paid orders are read here. The trial filter is evaluated at query time
        // against this device's current trial state, so the same range can give different totals
        // before and after the trial expires.
        var orders = await LoadOrdersAsync(f, t, ct);
        // Returns are loaded separately for the same business-date window and passed in alongside
        // the orders. This lets the builder net out refunds that the order rows themselves do not
        // carry.
        var returns = await LoadReturnsAsync(f, t, ct);
        return new ProductSalesReportDto(f, t,
            [.. Core.Reporting.EndOfDayReportBuilder.BuildProductSales(orders, returns).Select(Mapping.ToDto)]);
    }

    /// <summary>Who sold what over a range — the "Elemanlar" tab: one line per cashier.</summary>
    public async Task<UserSalesReportDto> UserSalesAsync(
        DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        var (f, t) = await ResolveRangeAsync(from, to, ct);
        var orders = await LoadOrdersAsync(f, t, ct);
        var returns = await LoadReturnsAsync(f, t, ct);
        return new UserSalesReportDto(f, t,
            [.. Core.Reporting.EndOfDayReportBuilder.BuildUserSales(orders, returns).Select(Mapping.ToDto)]);
    }

    /// <summary>How trial sales split off a report: whether the trial still runs, and the count and
    /// total of the trial sales left out.</summary>
    public sealed partial record TrialSplit(bool IsTrialPeriod, int ExcludedCount, decimal ExcludedTotal);
}
