using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;

namespace Galvotec.Pos.Server.Services;

/// <summary>Domain entity → contract DTO projections.</summary>
public static class Mapping
{
    /// <summary>
    /// This is a plain numeric cast in both directions, so the core and contract enums must keep
    /// identical underlying values.
    /// </summary>
    public static Contracts.Permission ToDto(this Contracts.Permission p) => (Contracts.Permission)p;
    public static Contracts.Permission ToCore(this Contracts.Permission p) => (Contracts.Permission)p;
    /// <summary>
    /// Permissions are sorted by their numeric value, so the same set always serializes in the same
    /// order whatever order the domain holds them in.
    /// </summary>
    public static IReadOnlyList<Contracts.Permission> ToDto(this IEnumerable<Contracts.Permission> ps)
        => ps.OrderBy(p => (int)p).Select(ToDto).ToList();

    public static TaxRateDto ToDto(this TaxRate t) => new(t.Id, t.Name, t.RatePercent, t.IsActive);

    public static CategoryDto ToDto(this Category c)
        => new(c.Id, c.Name, c.SortOrder, c.Color, c.KitchenStation, c.IsActive,
               // v1.1.15: assigned stations beyond the primary (its own null
               // when there are none, so older clients deserialize unchanged)
               ExtraStationsOf(c.ExtraStations, c.KitchenStation));

    // v1.1.15: additional stations = the deduped ordered list, minus the
    // primary; null when empty (backwards-compatible shapes)
    private static IReadOnlyList<string>? ExtraStationsOf(string? extraStations, string? kitchenStation)
    {
        // The primary station is passed in so the parsed list can leave it out. An empty result
        // becomes null instead of an empty list.
        var all = StationList.Parse(extraStations, kitchenStation);
        return all is { Count: > 0 } ? all : null;
    }


    /// <summary>
    /// The tax rate percent comes from the caller rather than from the product, so the caller must
    /// resolve it for the product's tax rate id. Channel prices are sent as null rather than an
    /// empty list when there are none.
    /// </summary>
    public static ProductDto ToDto(this Product p, decimal taxRatePercent)
        => new(p.Id, p.CategoryId, p.Name, p.Description, p.Price, p.TaxRateId, taxRatePercent,
               p.Barcode, p.ShortCode, p.KitchenStation, p.IsOpenPrice, p.SortOrder, p.IsActive,
               // v1.1.11.2: portions belong to the product record — carrying
               // them over gives offline terminals the same portion tiles
               p.Portions.OrderBy(x => x.SortOrder).Select(x => new PortionDto(x.Id, x.Name, x.Price, x.SortOrder)).ToList(),
               // v1.1.14: the allowed ingredients rode along (sorted per the
               // link order) — without them the package composition dialog
               // had nothing to offer and the waiter couldn't swap at all
               p.ModifierGroups.OrderBy(x => x.SortOrder).Select(x => x.ModifierGroupId).ToList(),
               p.ImageUrl, p.SoldOutAt, p.SoldOutBy,
               // v1.1.20: source persisted since v20; legacy → null (client = Manual)
               p.SoldOutSource is { } src ? (Contracts.Menu.ProductSoldOutSource)src : (Contracts.Menu.ProductSoldOutSource?)null,
               p.AvailabilityChangedAt,
               (Contracts.Menu.ProductSaleUnit)p.SaleUnit, p.ScalePlu,
               // v1.1.21: carried across too, or KDS PortionName fallback loses grouping
               ExtraStationsOf(p.ExtraStations, p.KitchenStation),
               // v1.1.15: null when none (backwards-compatible shapes)
               p.ChannelPrices.Count == 0
                   ? null
                   : p.ChannelPrices.Select(c => new ProductChannelPriceDto(c.PortionId, c.Channel, c.Price)).ToList());

    public static ModifierGroupDto ToDto(this ModifierGroup g)
        => new(g.Id, g.Name, g.MinSelect, g.MaxSelect, g.SortOrder, g.IsActive,
               g.Modifiers.OrderBy(m => m.SortOrder).Select(m => m.ToDto()).ToList());

    public static ModifierDto ToDto(this Modifier m)
        => new(m.Id, m.Name, m.Kind, m.PriceDelta, m.SortOrder, m.IsActive);

    /// <summary>
    /// Every order-derived field is null when no order is passed, and the fiscal-receipt flag falls
    /// back to false. The remaining positional null is always sent empty by this method.
    /// </summary>
    public static TableDto ToDto(this Table t, Order? order, TableTimeChargeDto? timeCharge = null) => new(
        t.Id, t.AreaId, t.Name, t.Capacity, t.SortOrder, t.PosX, t.PosY, t.IsActive, t.Status,
        t.CurrentOrderId, order?.OrderNo, order?.TotalAmount, order?.WaiterName, t.OccupiedSince,
        t.ReservationNote, order?.GuestCount, null, order?.IsAwaitingFiscalReceipt ?? false,
        timeCharge, (Contracts.Orders.TableTimeChargeMode)t.TimeChargeMode, t.TimeChargeProductId);

    public static AreaDto ToDto(this Area a, IReadOnlyList<TableDto> tables)
        => new(a.Id, a.Name, a.SortOrder, a.ServiceChargePercent, a.IsActive, tables, a.AreaTimeCharge());

    /// <summary>
    /// This always builds a value even when the area has no time-charge product, so the nullable
    /// return type is never null here.
    /// </summary>
    public static AreaTimeChargeDto? AreaTimeCharge(this Area a)
        => new(a.TimeChargeProductId, a.TimeChargeUnitMinutes,
               a.TimeChargeToleranceMinutes, a.TimeChargeMinimumUnits, a.TimeChargeAutoStart);

    public static TimeChargeDto ToDto(this LineTimeCharge t)
        => new((Contracts.Orders.TimeChargeState)t.State, t.StartedAt, t.PausedAt, t.PausedSeconds, t.StoppedAt,
               t.UnitMinutes, t.ToleranceMinutes, t.MinimumUnits, t.AdjustReason);

    /// <summary>The charge a per-table occupancy bill acts on for this order
    /// — the running line, else the most recently stopped — and whether it
    /// still runs (so the cockpit can ask before closing the table).</summary>
    public static TableTimeChargeDto? TableTimeCharge(IEnumerable<OrderLine> lines)
    {
        // Voided lines are skipped. A line whose charge is still open sorts ahead of any stopped
        // one, and ties go to the highest line number, so the most recently added charge wins.
        // With no matching line the result is null.
        var line = lines.Where(l => l.TimeCharge is not null && !l.IsVoided)
                        .OrderByDescending(l => l.HasOpenTimeCharge)
                        .ThenByDescending(l => l.LineNo).FirstOrDefault();
        // The null-forgiving operator holds because the filter above kept only lines that have a
        // time charge.
        return line is null ? null
            : new TableTimeChargeDto(line.Id, line.ProductName, line.UnitPrice, line.TimeCharge!.ToDto());
    }

    /// <summary>
    /// Lines are ordered by line number and then by added time, so lines that share a number still
    /// come out in a stable order. Payments are listed in the order they were created.
    /// </summary>
    public static OrderDto ToDto(this Order o) => new(
        o.Id, o.OrderNo, o.BusinessDate, o.Type, o.Status, o.Currency,
        o.TableId, o.TableName, o.GuestCount, o.CustomerId, o.CustomerName,
        o.DeliveryAddress, o.ChannelName, o.ExternalReference, o.Note,
        o.WaiterUserId, o.WaiterName, o.OpenedAt, o.UpdatedAt, o.ClosedAt,
        o.Subtotal,
        o.DiscountKind is { } k ? new DiscountDto(k, o.DiscountValue, o.DiscountReason!) : null,
        o.DiscountAmount, o.ServiceChargePercent, o.ServiceChargeAmount,
        o.TotalAmount, o.PaidAmount, o.Balance, o.FiscalReceiptNo, o.CancelReason, o.MergedIntoOrderId,
        o.Lines.OrderBy(l => l.LineNo).ThenBy(l => l.AddedAt).Select(ToDto).ToList(),
        o.Payments.OrderBy(p => p.CreatedAt).Select(ToDto).ToList(),
        // v1.2.4: project the tax breakdown with the amounts the receipt carries
        o.GetTaxBreakdown().Select(t => new TaxLineDto(t.RatePercent, t.GrossAmount, t.NetAmount, t.TaxAmount)).ToList(),
        o.FiscalZNo, o.FiscalEkuNo, o.FiscalRecoveryRequired, // v0.4
        o.FiscalRecoveryNote, o.FiscalRecoveryAt,
        // v1.1.0: fiscal document intent carried to the client
        o.DocumentType,
        // v1.2.0: never expose full VKN/TCKN on the wire — mask it at the
        // last server hop; the full value stays in the DB for e-Fatura/e-Arşiv
        MaskTaxId(o.BuyerTaxId),
        o.BuyerName,
        o.DocumentWarning,
        o.IsTrialSale,
        // v1.2.2: a customer-label reference is carried as a distinct field —
        // the adisyon shows no customer identity or contact info, so it must
        // not pass through the generic CustomerName display path
        o.CustomerLabelName,
        // v1.2.4: the cancel group — client deep links build from the handle
        o.FiscalSaleKey);

    /// <summary>
    /// The discount reason is read with the null-forgiving operator only when a discount kind is
    /// set. This relies on the two being stored together.
    /// </summary>
    public static OrderLineDto ToDto(this OrderLine l) => new(
        l.Id, l.LineNo, l.ProductId, l.ProductName, l.PortionId, l.PortionName, l.UnitPrice,
        l.Quantity, l.TaxRatePercent,
        l.Modifiers.Select(m => new OrderLineModifierDto(m.ModifierId, m.Name, m.Kind, m.PriceDelta)).ToList(),
        l.Note, l.GuestNo, l.KitchenStation, l.Status, l.IsComplimentary, l.CompReason,
        l.DiscountKind is { } lk ? new DiscountDto(lk, l.DiscountValue, l.DiscountReason!) : null,
        l.GrossAmount, l.DiscountAmount, l.TotalAmount, l.IsSettled,
        l.AddedByName, l.AddedAt, l.SentAt, l.VoidReason, l.VoidedByName, l.VoidedAt,
        l.TimeCharge?.ToDto());

    public static PaymentDto ToDto(this Payment p) => new(
        p.Id, p.Type, p.MealCardType is { } mt ? (Contracts.MealCardType)mt : null,
        p.Amount, p.Tendered, p.ChangeGiven, p.CustomerId, p.Reference, p.UserName, p.CreatedAt,
        p.IsVoided, p.VoidReason, p.FiscalReceiptNo,
        p.FiscalZNo, p.FiscalEkuNo,
        // v0.6 card detail (ADR-62)
        p.CardAuthCode, p.CardMaskedPan, p.CardBankName, p.ExternalTransactionId,
        // v1.1.0
        p.IsDeposit,
        // v1.1.2
        p.OwnReceipt,
        // v1.2.4: the cancel group (files of older payments group by nothing
        // and keep the legacy single-payment cancel)
        p.FiscalSaleKey,
        p.FiscalSaleNumber);

    // v0.4: lean list projection — no nested lines/payments. withReceipts
    // adds the fiscal files per payment (reconciliation, ADR-72). v1.2.3:
    // also carries the order's full cancellation history — a re-cancelled
    // sale otherwise shows only its LAST doc no, and the customer's copy
    // could not be told apart from the archive.
    public static OrderSummaryDto ToSummary(this Order o, bool withReceipts = false,
        IReadOnlyList<Galvotec.Pos.Contracts.Fiscal.FiscalCancellationDto>? history = null,
        IReadOnlyList<Galvotec.Pos.Contracts.Fiscal.FiscalReturnDto>? returns = null) => new(
        o.Id, o.OrderNo, o.BusinessDate, o.Type, o.Status, o.TableName, o.CustomerName,
        o.WaiterName, o.GuestCount, o.TotalAmount, o.PaidAmount, o.OpenedAt, o.ClosedAt,
        o.FiscalRecoveryRequired,
        o.ChannelName, // v1.1.2: delivery-channel filter on the paid-orders list
        o.FiscalSaleKey, // v1.2.3: reprint-your-file + cancel targeting
        withReceipts
            ? Contracts.Orders.FiscalReceipts.From(o.Id,
                o.Payments.Select(Mapping.ToDto), o.FiscalSaleKey)
            : null,
        history is { Count: > 0 } ? history : null,
        returns is { Count: > 0 } ? returns : null);

    /// <summary>Keeps the first and last two characters of a tax id and
    /// stars the rest; ids of four characters or fewer are starred whole.</summary>
    public static string? MaskTaxId(string? taxId)
    {
        // Example: a ten-character id keeps its first two and last two characters with six stars
        // between. Four characters or fewer are starred whole, so an empty id yields an empty
        // string and null stays null.
        if (taxId is null) return null;
        return taxId.Length > 4
            ? taxId[..2] + new string('*', taxId.Length - 4) + taxId[^2..]
            : new string('*', taxId.Length);
    }

    // v0.4: split-check line pick ↔ contract DTOs
    public static LineSelection ToCore(this Contracts.Orders.LineSelectionDto s)
        => new(s.LineId, s.Quantity);
    /// <summary>
    /// This is the reverse of the mapping above. The two must stay symmetric so that a split-check
    /// pick survives a round trip.
    /// </summary>
    public static Contracts.Orders.LineSelectionDto ToDto(this LineSelection s)
        => new() { LineId = s.LineId, Quantity = s.Quantity };

    public static CustomerDto ToDto(this Customer c) => new(
        c.Id, c.Name, c.Phone, c.Email, c.Note, c.IsAccountEnabled, c.AccountBalance, c.CreditLimit, c.IsActive,
        c.Addresses.Select(a => new CustomerAddressDto(a.Id, a.Title, a.AddressLine, a.District, a.City, a.Directions)).ToList());

    /// <summary>
    /// The list projection masks the phone number, while the full customer projection above sends
    /// it as stored.
    /// </summary>
    public static CustomerSummaryDto ToSummary(this Customer c) => new(
        c.Id, c.Name, MaskPhone(c.Phone), c.AccountBalance, c.IsAccountEnabled);

    // Keeps the first five and last two characters of a phone number;
    // numbers of six characters or fewer are starred whole.
    public static string? MaskPhone(string? phone)
    {
        // Example: a 13-character number keeps 5 leading and 2 trailing characters with 6 stars
        // between. Lengths of exactly 6 are starred whole, so the count of stars, 7 less than the
        // length, is never negative.
        if (phone is null) return null;
        return phone.Length > 6
            ? phone[..5] + new string('*', phone.Length - 7) + phone[^2..]
            : new string('*', phone.Length);
    }

    // v0.6: ozet payload exposes the movement list (for the Z-report) plus
    // the movement counts the frontend needs for the "Z'ye eklenecek"
    // provisional display. Z-only fields stay null until actually closed.
    public static CashSessionDto ToDto(this CashRegisterSession s,
        decimal? liveCashSales, bool canSeeExpected, bool canSeeOwner = false,
        int openWithdrawalCount = 0)
    {
        // Open and closed sessions follow different rules for the figures below. A closed session
        // shows its stored snapshot to everyone, while an open one shows live figures only to
        // users allowed to see the expected cash.
        var isClosed = s.Status == CashSessionStatus.Closed;
        // Provisional live figure stays visible for users who could see it
        // before; closed-session snapshot is permission-independent history.
        var cashSales = isClosed ? s.CashSalesTotal
            : canSeeExpected ? liveCashSales : null;
        // An expected figure on an open session is worked out only when the caller passed a live
        // cash-sales value and may see it. If either is missing it stays null rather than zero, so
        // "unknown" never reads as an empty drawer.
        var expected = isClosed ? s.ExpectedCash
            : (canSeeExpected && liveCashSales is { } live) ? s.CalculateExpected(live) : (decimal?)null;

        return new CashSessionDto(
            s.Id, s.RegisterName, s.BusinessDate, s.Status, s.OpeningCash, s.OpenedByName,
            s.OpenedAt, s.ClosedAt, s.ClosedByName,
            cashSales, expected,
            isClosed ? s.CountedCash : null,
            isClosed ? s.Difference : null,
            s.Movements.OrderBy(m => m.CreatedAt).Select(m => m.ToDto(canSeeOwner)).ToList(),
            s.CountLines.OrderByDescending(c => c.Denomination)
                .Select(c => new CashCountDto { Denomination = c.Denomination, Count = c.Count }).ToList(),
            // ADR-61: purpose-sliced decomposition for the Z breakdown.
            // Only closed sessions carry the Z snapshot; live sessions get none.
            isClosed
                ? new CashCloseSummaryDto(
                    Withdrawn: s.PurposeTotal(CashMovementPurpose.Withdrawal),
                    WithdrawalReturned: s.PurposeTotal(CashMovementPurpose.WithdrawalReturn),
                    OwnerDrawn: s.PurposeTotal(CashMovementPurpose.OwnerDraw),
                    OwnerDrawReversed: s.PurposeTotal(CashMovementPurpose.OwnerDrawReversal),
                    OpenWithdrawalCount: openWithdrawalCount)
                : null);
    }

    public static CashMovementDto ToDto(this CashMovement m, bool canSeeOwner)
    {
        // v1.1.14: owner-account is masked for users without the owner
        // permission (it must never reach staff lists or the Z report)
        var isOwner = m.Purpose is CashMovementPurpose.OwnerDraw
            or CashMovementPurpose.OwnerDrawReversal;
        // The approver and the note are hidden only on owner-purpose movements for users without
        // the owner permission. The owner account name, by contrast, is hidden from every such
        // user whatever the purpose.
        return new CashMovementDto(
            m.Id, m.Type, m.Amount, m.Reason, m.UserName, m.CreatedAt,
            m.Purpose is { } p ? (Contracts.Cash.CashMovementPurpose)p : null,
            m.ReceivedByName,
            isOwner && !canSeeOwner ? null : m.ApprovedByName,
            m.RefId,
            OwnerAccountName: canSeeOwner ? m.OwnerAccountName : null,
            Note: isOwner && !canSeeOwner ? null : m.Note);
    }

    /// <summary>
    /// A missing role is sent as an empty name rather than null. Lock state is judged against the
    /// supplied time, not the clock.
    /// </summary>
    public static UserDto ToDto(this User u, DateTimeOffset now) => new(
        u.Id, u.Name, u.RoleId, u.Role?.Name ?? string.Empty, u.IsActive, u.IsLocked(now), u.MustChangePin, u.LastLoginAt);

    public static RoleDto ToDto(this Role r) => new(
        r.Id, r.Name, r.IsSystem, r.Permissions.ToDto(), r.MaxDiscountPercent,
        r.DailyCompLimit // v0.6 staff controls
    );

    /// <summary>
    /// A device counts as locked only while its lock end is strictly later than the supplied time.
    /// At the exact end instant it is already unlocked.
    /// </summary>
    public static DeviceDto ToDto(this Device d, DateTimeOffset now) => new(
        d.Id, d.Name, (Contracts.Auth.DeviceKind)d.Kind, d.RegisteredAt, d.LastSeenAt, d.IsActive,
        d.LockedUntil is { } l && l > now);

    /// <summary>
    /// The closing time is formatted with the invariant culture, so clients always receive a
    /// 24-hour "HH:mm" string regardless of the server locale. It is null when no closing time is
    /// set.
    /// </summary>
    public static SettingsDto ToDto(this RestaurantSettings s) => new(
        s.RestaurantName, s.CurrencyCode, s.ServiceChargeEnabled, s.DefaultServiceChargePercent,
        s.BusinessDayStartHour, s.RequireOpenCashSessionForPayment, s.DefaultRegisterName,
        s.ReceiptHeader, s.ReceiptFooter, s.PinMaxAgeDays, s.ApprovalRequiredPermissions.ToDto(),
        s.ClosingTime?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
        s.StockAdjustNeedsApproval);

    // v0.6 reporting DTOs (Dotnet.md §5.8 shapes the frontend contract)
    public static EndOfDayReportDto ToDto(this EndOfDayReport r, bool isDayClosed) => new(
        r.BusinessDate, r.GeneratedAt, r.Currency, isDayClosed, r.ClosedOrderCount,
        r.OpenOrderCount, r.OpenOrdersTotal, r.CancelledOrderCount, r.GuestCount, r.GrossSales,
        r.LineDiscountTotal, r.CompTotal, r.CompCount, r.OrderDiscountTotal, r.ServiceChargeTotal, r.NetSales, r.TaxTotal,
        r.NetSalesExcludingTax, r.AverageTicket, r.VoidedLineCount, r.VoidedTotal,
        r.FiscalReceiptCount,
        r.ByPaymentType.Select(p => new PaymentTypeTotalDto(p.Type, p.MealCardType is { } mct ? (Contracts.MealCardType)mct : null, p.Count, p.Amount)).ToList(),
        r.ByTaxRate.Select(t => new TaxRateTotalDto(t.RatePercent, t.GrossAmount, t.NetAmount, t.TaxAmount)).ToList(),
        r.ByOrderType.Select(t => new OrderTypeTotalDto(t.Type, t.OrderCount, t.Amount)).ToList(),
        r.ProductSales.Select(ToDto).ToList(),
        r.UserSales.Select(ToDto).ToList(),
        r.Voids.Select(v => new VoidLineDto(v.OrderNo, v.ProductName, v.Quantity, v.Amount, v.Reason, v.VoidedBy, v.ApprovedByUserId, v.VoidedAt, v.WasSentToKitchen)).ToList(),
        r.CashSessions.Select(s => new CashSessionSummaryDto(s.SessionId, s.RegisterName, s.Status, s.OpeningCash, s.CashSales, s.MovementsIn, s.MovementsOut, s.ExpectedCash, s.CountedCash, s.Difference)).ToList(),
        false, 0, 0m,
        r.CounterTopUps is { } ct
            ? new Contracts.Loyalty.CounterTopUpSummaryDto(ct.Count, ct.Cash, ct.Card, ct.VoidCount,
                ct.VoidedCash, ct.VoidedCard, ct.NetCash, ct.NetCard, ct.UnresolvedCount)
            : null,
        // v0.9: non-fiscal (sürprizler dahil) status split
        r.NonFiscalReceiptCount,
        null, null, null, null, null,
        r.SplitReceiptOrderCount,
        r.SaleCount,
        r.UnsentCollectionOrderCount,
        r.UnsentCollectionTotal,
        null, null)
    {
        // v1.1.0: fiscal return lines
        ReturnCount = r.ReturnCount, ReturnTotal = r.ReturnTotal,
        SalesBeforeReturns = r.SalesBeforeReturns
    };

    /// <summary>
    /// The fields the report line does not carry are sent as zero, default or null.
    /// </summary>
    public static ProductSalesLineDto ToDto(this ProductSalesLine p) =>
        // v1.1.8: comp amount and the remaining fields are not carried by
        // the report line → defaults
        new(p.ProductId, p.ProductName, p.Quantity, p.Amount,
            p.CompQuantity, 0m, default, null, null);

    public static UserSalesLineDto ToDto(this UserSalesLine u) =>
        new(u.UserId, u.UserName, u.OrderCount, u.Amount, u.GuestCount);

    /// <summary>Closed business day projection.</summary>
    public static BusinessDayDto ToDto(this BusinessDay d) => new(
        d.Date,
        d.ClosedAt, d.ClosedByName, d.FiscalZReportNo, d.NetSales, d.TaxTotal,
        d.ClosedOrderCount, d.ReportHash, d.IsIntact, null);
}
