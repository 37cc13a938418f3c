using System.Net;
using System.Security.Cryptography;
using System.Text;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using OrderRow = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoOrder;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi
{
    // ---------- кампании ----------

    private PromotionDto Project(PromotionRow row)
    {
        PromotionRow r = row;
        // The coupon count and the running flag are computed at projection time. Running means
        // active and inside the schedule at the local current time.
        return new PromotionDto(r.Id, r.Definition, r.Source, r.Archived, r.Version, r.CreatedAt,
            string.Empty, r.ModifiedAt, string.Empty, Describe(r.Definition),
            _coupons.Count(c => c.PromotionId == r.Id),
            r.Definition.IsActive && IsScheduledNow(r.Definition.Schedule, DateTime.Now));
    }

    private PromotionSummaryDto Summarize(PromotionRow row)
    {
        PromotionRow r = row;
        return new PromotionSummaryDto(r.Id, r.Definition.Name, r.Definition.Kind, r.Definition.Template,
            r.Definition.IsActive, r.Definition.Priority, r.Definition.Stacking,
            r.Definition.Schedule.StartDate, r.Definition.Schedule.EndDate,
            r.Source, Describe(r.Definition),
            r.Definition.IsActive && IsScheduledNow(r.Definition.Schedule, DateTime.Now),
            r.ModifiedAt, r.Archived);
    }

    /// <summary>
    /// Builds a one-line summary of the reward, followed by the time windows when there are any.
    /// Kinds not listed here fall to the threshold tiers.
    /// </summary>
    private static string Describe(PromotionDefinitionDto def) =>
        (def.Kind switch
        {
            PromotionKind.ItemDiscount => def.RewardKind != PromotionRewardKind.Percent
                ? Money.Format(def.RewardValue, Constants_Статистика.MoneyFormat) + Constants_Статистика.DiscountSuffix
                : $"{Constants_Статистика.Minus}{def.RewardValue.ToString(Constants_Статистика.NumberFormat)}{Constants_Статистика.DiscountSuffix}",
            PromotionKind.Bundle => $"{Constants_Статистика.FromPart}{def.Components.Count}{Constants_Статистика.Items}",
            PromotionKind.BuyXPayY => $"{def.BuyQuantity}{Constants_Статистика.BuyXPayY}{def.PayQuantity}{Constants_Статистика.BuyXPayYSuffix}",
            PromotionKind.BuyXGetY => $"{def.BuyQuantity}{Constants_Статистика.BuyXGetY}{def.GiftQuantity}{Constants_Статистика.BuyXGetYSuffix}",
            PromotionKind.NthItemDiscount => $"{def.NthItem}{Constants_Статистика.EveryNth}{def.RewardValue.ToString(Constants_Статистика.NumberFormat)}",
            _ => string.Join(Constants_Статистика.Comma, def.Tiers.Select(t =>
                Money.Format(t.Threshold, Constants_Статистика.MoneyFormat) + Constants_Статистика.Arrow
                + (t.Kind != PromotionRewardKind.Percent
                    ? Money.Format(t.Value, Constants_Статистика.MoneyFormat)
                    : $"{Constants_Статистика.Minus}{t.Value.ToString(Constants_Статистика.NumberFormat)}")))
        }) + (def.Schedule.TimeWindows.Count > 0
            ? Constants_Статистика.Space + string.Join(Constants_Статистика.Slash,
                def.Schedule.TimeWindows.Select(w =>
                    $"{w.Start.ToString(Constants_Статистика.TimeFormat)}{Constants_Статистика.TimeSeparator}{w.End.ToString(Constants_Статистика.TimeFormat)}"))
            : string.Empty);

    /// <summary>
    /// Decides whether a schedule is in effect at the given moment. With no time windows only the
    /// day rules count. A window whose start equals its end covers the whole day, a start before
    /// the end is a same-day range with the end excluded, and a start after the end wraps past
    /// midnight.
    /// </summary>
    private static bool IsScheduledNow(PromotionScheduleDto schedule, DateTime now)
    {
        DateOnly today = DateOnly.FromDateTime(now);
        if (schedule.TimeWindows.Count == 0) return DayApplies(today, schedule);
        TimeOnly time = TimeOnly.FromDateTime(now);

        foreach (PromotionTimeWindowDto w in schedule.TimeWindows)
        {
            // Equal start and end is read as a full-day window, not as an empty one.
            if (w.Start == w.End)
            {
                if (DayApplies(today, schedule)) return true;
            }
            else if (w.Start < w.End)
            {
                if (time >= w.Start && time < w.End && DayApplies(today, schedule))
                    return true;
            }
            else
            {
                // For a window that wraps midnight, the evening part before midnight belongs to
                // today's day rules.
                if (time >= w.Start && DayApplies(today, schedule)) return true;
                // The part after midnight belongs to the previous day, so 01:00 inside a
                // 22:00–02:00 window is checked against yesterday's date, not today's.
                if (time < w.End && DayApplies(today.AddDays(-1), schedule)) return true;
            }
        }

        return false;
    }

    // ---------- скидки/бонусы, промокоды, аналитика, превью ----------

    public Task<IReadOnlyList<PromotionSummaryDto>> GetPromotionsAsync(
        bool includeArchived = false, CancellationToken ct = default) =>
        Run(() => (IReadOnlyList<PromotionSummaryDto>)Store()
            .Where(p => includeArchived || !p.Archived)
            .OrderByDescending(p => p.Definition.IsActive)
            .ThenByDescending(p => p.Definition.Priority)
            .ThenBy(p => p.Definition.Name)
            .Select(Summarize).ToList());

    public Task<PromotionDto> GetPromotionAsync(Guid id, CancellationToken ct = default) =>
        Run(() => Project(Lookup(id)));

    public Task<PromotionDto> CreatePromotionAsync(
        PromotionDefinitionDto definition, CancellationToken ct = default) => Run(() =>
    {
        Mutate();
        // Validation runs before the row is built, so an invalid definition adds nothing to the
        // store.
        Validate(definition);
        PromotionRow row = new PromotionRow
        {
            Id = Guid.NewGuid(),
            Definition = definition,
            UpdatedAt = DateTimeOffset.Now,
        };
        Store().Add(row);
        return Project(row);
    });

    public Task<PromotionDto> UpdatePromotionAsync(
        Guid id, PromotionDefinitionDto definition, CancellationToken ct = default) => Run(() =>
    {
        Mutate();
        PromotionRow row = Lookup(id);
        // Promotions from this source are read-only and are refused with 422 before any validation
        // or change.
        if (row.Source == PromotionSource.Central)
            throw ApiError(Constants_Reservation.PromotionReadonly,
                Constants_Reservation.PromotionReadonlyUpd,
                HttpStatusCode.UnprocessableEntity);
        Validate(definition);
        row.Definition = definition;
        // Each successful edit raises the version and the modification time. Activation changes
        // only the time.
        row.Version++;
        row.ModifiedAt = DateTimeOffset.Now;
        return Project(row);
    });

    public Task ArchivePromotionAsync(Guid id, CancellationToken ct = default) =>
        Run(() =>
        {
            Mutate();
            PromotionRow row = Lookup(id);
            row.Archived = true;
            // Archiving also deactivates, so an archived promotion never counts as running, even
            // if it is later listed with archived items.
            row.Definition = row.Definition with { IsActive = false };
        });

    public Task<PromotionDto> SetPromotionActiveAsync(
        Guid id, bool active, CancellationToken ct = default) => Run(() =>
    {
        Mutate();
        PromotionRow row = Lookup(id);
        row.Definition = row.Definition with { IsActive = active };
        row.ModifiedAt = DateTimeOffset.Now;
        return Project(row);
    });

    public Task<PromotionDto> CopyPromotionAsync(Guid id, CancellationToken ct = default) =>
        Run(() =>
        {
            Mutate();
            PromotionRow row = Lookup(id);
            // The copy gets a new id and a fresh row, and starts inactive so it does not run next
            // to the original. Coupons stay with the original id.
            PromotionRow copy = new PromotionRow { Id = Guid.NewGuid() };
            copy.Definition = row.Definition with { Name = row.Definition.Name + Constants_PromotionDesigner.CopySuffix, IsActive = false };
            Store().Add(copy);
            return Project(copy);
        });

    public Task<IReadOnlyList<PromotionTemplateDto>> GetPromotionTemplatesAsync(
        CancellationToken ct = default) =>
        Run<IReadOnlyList<PromotionTemplateDto>>(BuildPromotionTemplates);

    public Task<PromotionSettingsDto> GetPromotionSettingsAsync(
        CancellationToken ct = default) =>
        Run<PromotionSettingsDto>(CurrentPromotionSettings);

    public Task<PromotionSettingsDto> UpdatePromotionSettingsAsync(
        PromotionSettingsDto settings, CancellationToken ct = default) =>
        Run(() =>
        {
            Mutate();
            return _promotionSettings = settings;
        });

    public Task<IReadOnlyList<CouponDto>> GenerateCouponsAsync(
        Guid promotionId, GenerateCouponsRequest request, CancellationToken ct = default) =>
        Run(() =>
        {
            Mutate();
            _ = Lookup(promotionId);
            string prefix = (request.Prefix ?? string.Empty).Trim().ToUpperInvariant();

            List<string> codes;
            if (request.Codes is { Count: > 0 })
            {
                // Explicit codes are trimmed and upper-cased so they match the form that
                // validation looks up.
                codes = request.Codes.Select(c => c.Trim().ToUpperInvariant()).ToList();
            }
            else
            {
                codes = Enumerable.Range(0, request.Count).Select(_ =>
                {
                    string raw = RandomNumberGenerator.GetString(
                        Constants_PromotionDesigner.CouponAlphabet, request.Length);
                    // A hyphen joins the prefix only when the prefix is not empty after trimming.
                    return prefix.Length > 0 ? prefix + Constants_ComputerDesktop.Hyphen + raw : raw;
                }).ToList();
            }

            // The whole batch is rejected when any code already exists, so no coupons are added on
            // a partial failure. Codes repeated within the same request are not compared with each
            // other.
            if (codes.Any(c => _coupons.Any(x => x.Code == c)))
                throw ApiError(Constants_Reservation.CouponDuplicate,
                    Constants_Reservation.CouponDuplicateMsg,
                    HttpStatusCode.UnprocessableEntity);

            // Remaining uses starts equal to the maximum and the used count at zero. Every new
            // coupon is active.
            List<CouponDto> generated = codes.Select(c => new CouponDto(Guid.NewGuid(),
                    promotionId, c, request.MaxUses, 0, request.MaxUses,
                    request.ValidFrom, request.ValidTo, true, request.BatchLabel,
                    DateTimeOffset.Now))
                .ToList();
            _coupons.AddRange(generated);
            return (IReadOnlyList<CouponDto>)generated;
        });

    public Task<IReadOnlyList<CouponDto>> GetCouponsAsync(
        Guid promotionId, CancellationToken ct = default) =>
        Run(() => (IReadOnlyList<CouponDto>)_coupons
            .Where(c => c.PromotionId == promotionId).ToList());

    public Task<byte[]> GetCouponsCsvAsync(Guid promotionId, CancellationToken ct = default) =>
        Run(() =>
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Constants_Compliance.CouponCsv);
            foreach (CouponDto c in _coupons.Where(c => c.PromotionId == promotionId))
            {
                sb.Append(c.Code).Append(Constants_Reservation.Comma).Append(c.MaxUses).Append(Constants_Reservation.Comma)
                  .Append(c.UsedCount).Append(Constants_Reservation.Comma)
                  .Append(c.ValidFrom?.ToString("yyyy-MM-dd")).Append(Constants_Reservation.Comma)
                  .Append(c.ValidTo?.ToString("yyyy-MM-dd")).Append(Constants_Reservation.Comma)
                  .Append(c.IsActive ? Constants_Compliance.CouponCsvY : Constants_Compliance.CouponCsvN).Append(Constants_Reservation.Comma)
                  .Append(c.BatchLabel).AppendLine();
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        });

    public Task<CouponValidationDto> ValidateCouponAsync(
        string code, CancellationToken ct = default) => Run(() =>
    {
        // The lookup uses the same trim and upper-case normalisation as generation. The reply for
        // an unknown code echoes the input unchanged.
        CouponDto? coupon = _coupons.FirstOrDefault(
            c => c.Code == code.Trim().ToUpperInvariant());
        if (coupon is null)
            return new CouponValidationDto(code, false, Constants_Reservation.CouponInvalid, null, null, null);
        PromotionRow? row = Store().FirstOrDefault(x => x.Id == coupon.PromotionId);
        // A promotion that is missing or inactive makes the coupon inactive before remaining uses
        // are checked. Remaining uses of exactly zero means spent.
        string? reason = row is not null && row.Definition.IsActive
            ? (coupon.RemainingUses == 0 ? Constants_Reservation.CouponSpent : null)
            : Constants_Reservation.CouponInactive;
        return new CouponValidationDto(coupon.Code, reason is null, reason,
            coupon.PromotionId, row?.Definition.Name, coupon.RemainingUses);
    });

    public Task<PromotionReportDto> GetPromotionReportAsync(
        DateOnly? from, DateOnly? to, CancellationToken ct = default) =>
        Run(() =>
        {
            // Default period is the seven days ending on the stored date: 6 days back plus the end
            // day, both ends included.
            DateOnly end = to ?? _today;
            DateOnly start = from ?? end.AddDays(-6);
            List<OrderRow> done = _orders.Values
                .Where(o => o.Status == OrderStatus.Closed
                    && o.BusinessDate >= start && o.BusinessDate <= end).ToList();
            List<PromotionReportRowDto> rows = new List<PromotionReportRowDto>();
            HashSet<Guid> ordersWithPromotions = new HashSet<Guid>();

            foreach (PromotionRow r in Store().Where(x => !x.Archived))
            {
                int orders = 0;
                int uses = 0;
                decimal discount = 0m;
                decimal gift = 0m;
                decimal giftQuantity = 0m;

                foreach (OrderRow o in done)
                {
                    // Each completed order is evaluated again for every non-archived promotion, so
                    // the cost grows with promotions times orders. Only the first applied entry
                    // for this promotion is counted.
                    AppliedPromotionDto? applied = EvaluatePromotions(o)
                        .Applied.FirstOrDefault(a => a.PromotionId == r.Id);

                    if (applied is null) continue;
                    // The set counts each order once even when several promotions applied to it,
                    // so the total of orders with promotions cannot exceed the number of completed
                    // orders.
                    ordersWithPromotions.Add(o.Id);
                    orders++;
                    uses += applied.Applications;
                    discount += applied.Amount;
                    // Only lines that carry a gift quantity add to the gift value. Their amount is
                    // also already part of the discount sum.
                    gift += applied.Lines.Where(l => l.GiftQuantity > 0m).Sum(l => l.Amount);
                    giftQuantity += applied.Lines.Sum(l => l.GiftQuantity);
                }

                PromotionWindowStatsDto? window = null;

                if (r.Definition.Schedule.TimeWindows.Count > 0)
                {
                    // Start and end dates are cleared so the window stats count every completed
                    // order in the period that falls inside the time windows, whatever the
                    // promotion's date range. The order's creation time is used, not its business
                    // date.
                    List<OrderRow> dayOrders = done.Where(o =>
                        IsScheduledNow(r.Definition.Schedule with { StartDate = null, EndDate = null }, o.CreatedAt.DateTime)).ToList();
                    decimal total = dayOrders.Sum(o => Totals(o).Total);
                    // An empty window gives an average of zero instead of dividing by zero.
                    decimal average = dayOrders.Count == 0 ? 0m : Money.Round(total / dayOrders.Count);
                    window = new PromotionWindowStatsDto(dayOrders.Count, total, average, 0, 0m, 0m, null, null);
                }

                rows.Add(new PromotionReportRowDto(r.Id, r.Definition.Name,
                    r.Definition.Kind, orders, uses, discount, gift, giftQuantity,
                    _coupons.Where(c => c.PromotionId == r.Id).Sum(c => c.UsedCount),
                    window));
            }

            return new PromotionReportDto(start, end, done.Count, ordersWithPromotions.Count,
                rows.Sum(r => r.Discount), rows.Sum(r => r.GiftValue),
                rows.Sum(r => r.GiftQuantity), rows.OrderByDescending(r => r.Discount).ToList());
        });

    public Task<PromotionPreviewDto> PreviewPromotionsAsync(
        PromotionPreviewRequest request, CancellationToken ct = default) => Run(() =>
#if false // written against a cart simulator no file holds (CartSimulator, ProductView); the copy built is PreviewPromotions in DemoPosApi.Models2.cs
    {
        // Only active, non-archived definitions take part in the preview.
        List<PromotionDefinitionDto> active = Store().Where(p => p.Definition.IsActive && !p.Archived).Select(p => p.Definition).ToList();
        CartSimulator simulator = new CartSimulator(active, _coupons);

        decimal subtotal = 0m;
        List<OrderLineDto> settled = new List<OrderLineDto>();
        List<string> unavailable = new List<string>();

        foreach (PromotionCartLineRequest requested in request.Lines)
        {
            ProductView? product = ResolveProduct(requested);

            // Products that cannot be resolved are listed as unavailable and left out of the
            // subtotal and the simulation.
            if (product is null)
            {
                unavailable.Add(ProductLabel(requested.Id));
                continue;
            }

            // The subtotal uses base prices before any discount.
            subtotal += product.BasePrice * requested.Quantity;

            settled.Add(new OrderLineDto(Guid.Empty, product.Id, null, product.Name,
                product.ProductType, product.BasePrice, requested.Quantity,
                product.BasePrice * requested.Quantity, Constants_Reservation.Empty, _session.Access.Role, [],
                [], PaymentMethod.Cash, false,
                requested.Id, requested.Tag, requested.IsGift, requested.GiftKind,
                null, requested.OutletId));
        }

        List<OrderLineDto> computed = simulator.Apply(settled, request.Mode ?? _session.Access.Role,
            [], HttpStatusCode.Unauthorized, null, PaymentMethod.Cash, null, null, null, false);

        object ToLine(OrderLineDto line) => new
        {
            productId = line.ProductId,
            optionId = line.OptionId,
            quantity = line.Quantity,
            isDiscountable = line.IsDiscountable,
            settledAmount = Money.Round(line.UnitPrice * line.Quantity),
            computedAmount = Money.Round((line.SettledAmount ?? line.UnitPrice * line.Quantity) - (line.DiscountAmount ?? 0m)),
            lineDiscount = Money.Round(line.DiscountAmount ?? 0m),
            isComputedBundle = line.IsComputedBundle,
            tag = line.Tag,
            isGift = line.IsGift,
            giftKind = line.GiftKind,
            appliedPromotionId = line.AppliedPromotionId,
            outletId = line.OutletId,
        };

        // The total is the sum of rounded line amounts minus the sum of rounded discounts, with
        // each line rounded separately. It can therefore differ slightly from the unrounded
        // subtotal minus the discount.
        return new PromotionPreviewDto(subtotal, Constants_StationPerformance.C, computed.Sum(l => Money.Round(l.DiscountAmount ?? 0m)),
            computed.Sum(line => Money.Round(line.UnitPrice * line.Quantity))
                - computed.Sum(line => Money.Round(line.DiscountAmount ?? 0m)),
            computed.Select(ToLine).ToList(), unavailable);
    });
#else
        PreviewPromotions(request));
#endif

    private TrackedEntry GetOrAddEntry(Guid id)
    {
        // Adds an empty entry on first access, so later calls for the same id get the same
        // instance.
        if (!_orderPromotionStates.TryGetValue(id, out TrackedEntry? entry))
            return _orderPromotionStates[id] = new TrackedEntry();
        return entry;
    }
}
