/*
 * Converts store promotions between contract DTOs and the core rule model, and builds the
 * read-side views with a one-line headline. ToRule and ToDto form the round trip for a definition:
 * on the way in, text is trimmed, duplicate target ids are dropped and basket tiers are sorted,
 * while the way out copies values as they are. The view mappers first turn a Promotion into a
 * rule, then pass that rule to Summary for the headline and to LiveNow for the running flag.
 * Summary builds the headline from ScheduleText, a per-kind reward phrase made with TargetText and
 * RewardSummary, and qualifier, channel and exclusivity tags, all formatted with one shared
 * culture.
 */
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Promotions;
using ContractOrderType = Galvotec.Pos.Contracts.OrderType;

namespace Galvotec.Pos.Server.Promotions;

/// <summary>Core&harr;contract + view-shaping mapping for the store promotion engine.</summary>
public static partial class PromotionMapping
{
    /// <summary>Contract&rarr;Core. Trims the name and receipt label (a blank label becomes null), drops duplicate ids from the
    /// targets and orders basket tiers by threshold.</summary>
    public static PromotionRule ToRule(this PromotionDefinitionDto d, Guid id = default) => new()
    {
        Id = id,
        Name = d.Name?.Trim() ?? string.Empty,
        ReceiptLabel = string.IsNullOrWhiteSpace(d.ReceiptLabel) ? null : d.ReceiptLabel.Trim(),
        Kind = d.Kind, Template = d.Template, IsActive = d.IsActive, Priority = d.Priority, Stacking = d.Stacking,
        Target = d.Target.ToCore(),
        RewardKind = d.RewardKind, RewardValue = d.RewardValue,
        Components = [.. d.Components.Select(c => new BundleComponent(c.Target.ToCore(), c.Quantity, c.Label))],
        BuyQuantity = d.BuyQuantity, PayQuantity = d.PayQuantity,
        GiftTarget = d.GiftTarget?.ToCore(), GiftQuantity = d.GiftQuantity, GiftSelection = d.GiftSelection,
        GiftProductId = d.GiftProductId, AutoAddGift = d.AutoAddGift,
        NthItem = d.NthItem,
        Tiers = [.. d.Tiers.Select(t => new BasketTier(t.Threshold, t.Kind, t.Value)).OrderBy(t => t.Threshold)],
        MaxApplicationsPerOrder = d.MaxApplicationsPerOrder, MaxUsesPerDay = d.MaxUsesPerDay,
        MaxDiscountPerOrder = d.MaxDiscountPerOrder, MinimumOrderAmount = d.MinimumOrderAmount,
        Schedule = new()
        {
            StartDate = d.Schedule.StartDate, EndDate = d.Schedule.EndDate,
            Days = [.. d.Schedule.Days],
            TimeWindows = [.. d.Schedule.TimeWindows.Select(w => new PromotionTimeWindow(w.Start, w.End))],
        },
        Channels = [.. d.Channels.Select(c => (OrderType)c)], BranchCodes = [.. d.BranchCodes],
        RequiresCoupon = d.RequiresCoupon, RequiresStaff = d.RequiresStaff,
        StaffDailyLimitAmount = d.StaffDailyLimitAmount, StaffDailyLimitCount = d.StaffDailyLimitCount,
        RequiresLoyaltyMember = d.RequiresLoyaltyMember, RequiresCustomer = d.RequiresCustomer,
        FirstOrderOnly = d.FirstOrderOnly,
        ApplyToManuallyDiscountedLines = d.ApplyToManuallyDiscountedLines,
        AllowWithManualOrderDiscount = d.AllowWithManualOrderDiscount,
    };

    /// <summary>
    /// Core→contract, the reverse of ToRule, but it carries no Id and does no trimming,
    /// de-duplication or sorting. Tiers therefore keep the order they already have in the rule,
    /// which is ascending threshold when the rule came from ToRule.
    /// </summary>
    public static PromotionDefinitionDto ToDto(this PromotionRule r) => new()
    {
        Name = r.Name, ReceiptLabel = r.ReceiptLabel,
        Kind = r.Kind, Template = r.Template, IsActive = r.IsActive, Priority = r.Priority, Stacking = r.Stacking,
        Target = r.Target.ToDto(),
        RewardKind = r.RewardKind, RewardValue = r.RewardValue,
        Components = [.. r.Components.Select(c => new BundleComponentDto { Target = c.Target.ToDto(), Quantity = c.Quantity, Label = c.Label })],
        BuyQuantity = r.BuyQuantity, PayQuantity = r.PayQuantity,
        GiftTarget = r.GiftTarget?.ToDto(), GiftQuantity = r.GiftQuantity, GiftSelection = r.GiftSelection,
        GiftProductId = r.GiftProductId, AutoAddGift = r.AutoAddGift,
        NthItem = r.NthItem,
        Tiers = [.. r.Tiers.Select(t => new BasketTierDto { Threshold = t.Threshold, Kind = t.Kind, Value = t.Value })],
        MaxApplicationsPerOrder = r.MaxApplicationsPerOrder, MaxUsesPerDay = r.MaxUsesPerDay,
        MaxDiscountPerOrder = r.MaxDiscountPerOrder, MinimumOrderAmount = r.MinimumOrderAmount,
        Schedule = new()
        {
            StartDate = r.Schedule.StartDate, EndDate = r.Schedule.EndDate,
            Days = [.. r.Schedule.Days],
            TimeWindows = [.. r.Schedule.TimeWindows.Select(w => new PromotionTimeWindowDto { Start = w.Start, End = w.End })],
        },
        Channels = [.. r.Channels.Select(c => (ContractOrderType)c)], BranchCodes = [.. r.BranchCodes],
        RequiresCoupon = r.RequiresCoupon, RequiresStaff = r.RequiresStaff,
        StaffDailyLimitAmount = r.StaffDailyLimitAmount, StaffDailyLimitCount = r.StaffDailyLimitCount,
        RequiresLoyaltyMember = r.RequiresLoyaltyMember, RequiresCustomer = r.RequiresCustomer,
        FirstOrderOnly = r.FirstOrderOnly,
        ApplyToManuallyDiscountedLines = r.ApplyToManuallyDiscountedLines,
        AllowWithManualOrderDiscount = r.AllowWithManualOrderDiscount,
    };

    /// <summary>
    /// Distinct keeps the first occurrence of each id in its original order, so [A, B, A] becomes
    /// [A, B]. ToRule relies on this for the main target, each bundle component and the gift
    /// target.
    /// </summary>
    public static PromotionTarget ToCore(this PromotionTargetDto t) => new()
    {
        AllProducts = t.AllProducts,
        ProductIds = [.. t.ProductIds.Distinct()],
        CategoryIds = [.. t.CategoryIds.Distinct()],
        ExcludedProductIds = [.. t.ExcludedProductIds.Distinct()],
    };

    /// <summary>
    /// Copies the three id lists unchanged, so any duplicates in a rule built some other way pass
    /// through.
    /// </summary>
    public static PromotionTargetDto ToDto(this PromotionTarget t) => new()
    {
        AllProducts = t.AllProducts,
        ProductIds = [.. t.ProductIds],
        CategoryIds = [.. t.CategoryIds],
        ExcludedProductIds = [.. t.ExcludedProductIds],
    };

    /// <summary>
    /// couponCount is passed through untouched. The names delegate is optional; without it, the
    /// headline falls back to generic category and product text.
    /// </summary>
    public static PromotionDto ToDto(this Promotion p, int couponCount, DateTimeOffset now, Func<Guid, string?>? names = null)
    {
        var rule = p.ToRule();
        // The definition's IsActive is overwritten with the entity's own flag, so the DTO reports
        // the entity's value whatever the rule carries.
        return new PromotionDto(p.Id, rule.ToDto() with { IsActive = p.IsActive },
            p.Source, p.IsArchived, p.Revision, p.CreatedAt, p.CreatedByName, p.UpdatedAt, p.UpdatedByName,
            Summary: Summary(rule, names), CouponCount: couponCount, IsRunningNow: LiveNow(p, rule, now));
    }

    /// <summary>
    /// Same rule, headline and running flag as the full ToDto, but it takes name, kind, dates and
    /// the other list columns straight from the entity.
    /// </summary>
    public static PromotionSummaryDto ToSummary(this Promotion p, DateTimeOffset now, Func<Guid, string?>? names = null)
    {
        var rule = p.ToRule();
        return new PromotionSummaryDto(p.Id, p.Name, p.Kind, p.Template, p.IsActive, p.Priority, p.Stacking,
            p.StartDate, p.EndDate, p.Source, Summary(rule, names), LiveNow(p, rule, now), p.UpdatedAt, p.IsArchived);
    }

    /// <summary>True when the promotion is active, not archived and its schedule covers <paramref name="now"/>.</summary>
    private static bool LiveNow(Promotion p, PromotionRule rule, DateTimeOffset now) =>
        p.IsActive && !p.IsArchived && rule.Schedule.IsActiveAt(now.DateTime);

    /// <summary>
    /// lineName is called once for each affected line, so a single application that touches three
    /// lines makes three lookups.
    /// </summary>
    public static AppliedPromotionDto ToDto(this AppliedPromotion a, Func<Guid, string?> lineName) =>
        new(a.PromotionId, a.Name, a.Label, a.Kind, a.Level, a.Amount, a.Applications,
            [.. a.Lines.Select(l => new AffectedLineDto(l.LineId, lineName(l.LineId), l.Quantity, l.Amount, l.GiftQuantity))],
            a.CouponCode);

    /// <summary>
    /// A field-for-field copy with no formatting.
    /// </summary>
    public static PromotionHintDto ToDto(this PromotionHint h) => new(h.PromotionId, h.Name, h.Message, h.MissingAmount);

    /// <summary>A gift whose product has no name in <paramref name="names"/> shows the product fallback text.</summary>
    public static GiftSuggestionDto ToDto(this GiftSuggestion g, IReadOnlyDictionary<Guid, string> names) =>
        new(g.PromotionId, g.PromotionName, g.ProductId, names.GetValueOrDefault(g.ProductId) ?? Strings.PromProductFallback, g.Quantity);

    // ---- Preset headline formatting -----------------------------------------------
    // Headlines are formatted with one fixed culture, whatever the caller's culture is.

    static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.GetCultureInfo(Strings.PromCultureName);

    /// <summary>
    /// Builds the headline by joining parts in this order: schedule (left out when empty), reward
    /// phrase, coupon, staff, loyalty, customer qualifier, channels when not the default, and
    /// exclusivity.
    /// </summary>
    public static string Summary(PromotionRule r, Func<Guid, string?>? names = null)
    {
        // Adapts the optional names delegate to the non-null Func that TargetText expects. With no
        // delegate, every lookup returns null and the fallback texts are used.
        string? Name(Guid id) => names?.Invoke(id);
        // Kinds the switch does not handle show their enum name. For BuyXGetY, a fixed-product
        // gift with an id is named directly; otherwise the gift target is described, and all
        // products are used when no gift target is set.
        var reward = r.Kind switch
        {
            PromotionKind.ItemDiscount => TargetText(r.Target, Name) + Strings.PromHeadlineColon + RewardSummary(r.RewardKind, r.RewardValue),
            // A fixed bundle price is shown as the amount itself, not as a reward text.
            PromotionKind.Bundle        => Strings.PromHeadlineCombo + string.Join(Strings.PromHeadlineSep, r.Components.Select(c => $"{c.Quantity} x {c.Label ?? TargetText(c.Target, Name)}")) + Strings.PromHeadlineCombo2 + (r.RewardKind == PromotionRewardKind.FixedPrice ? MoneyMath.Format(r.RewardValue, Strings.PromMoneyFormat) : RewardSummary(r.RewardKind, r.RewardValue)),
            PromotionKind.BuyXPayY      => $"{TargetText(r.Target, Name)}: {r.BuyQuantity} al, {r.PayQuantity} öde",
            PromotionKind.BuyXGetY      => $"{r.BuyQuantity} x {TargetText(r.Target, Name)} al + {r.GiftQuantity} x " + (r.GiftSelection == GiftSelection.FixedProduct && r.GiftProductId is { } gid ? names?.Invoke(gid) ?? Strings.PromProductFallback : TargetText(r.GiftTarget ?? PromotionTarget.All, Name)) + Strings.PromHeadlineGift,
            PromotionKind.NthItemDiscount => $"{TargetText(r.Target, Name)}: {r.NthItem}'inci ürüne {RewardSummary(r.RewardKind, r.RewardValue)}",
            PromotionKind.BasketDiscount => string.Join(Strings.PromHeadlineTierJoin, r.Tiers.Select(t => MoneyMath.Format(t.Threshold, Strings.PromMoneyFormat) + Strings.PromHeadlineThreshold + RewardSummary(t.Kind, t.Value))),
            _                           => r.Kind.ToString(),
        };
        var parts = new List<string>();
        var schedule = ScheduleText(r.Schedule);
        if (schedule.Length > 0) parts.Add(schedule);
        parts.Add(reward);
        if (r.RequiresCoupon) parts.Add(Strings.PromHeadlineCoupon);
        if (r.RequiresStaff) parts.Add(Strings.PromHeadlineStaff);
        if (r.RequiresLoyaltyMember) parts.Add(Strings.PromHeadlineLoyalty);
        // first-order-only is a stricter qualifier than "any identified customer" - show only the stricter one.
        if (r.FirstOrderOnly) parts.Add(Strings.PromHeadlineFirstOrder);
        else if (r.RequiresCustomer) parts.Add(Strings.PromHeadlineCustomer);
        // SequenceEqual compares order as well as members, so the default channels listed in a
        // different order still count as non-default and get named.
        if (!r.Channels.SequenceEqual(PromotionRule.DefaultChannels)) parts.Add(string.Join(Strings.PromHeadlineChannelSep, r.Channels.Select(ChannelName)));
        // Only Exclusive stacking adds a tag; every other stacking mode leaves the headline
        // unchanged.
        if (r.Stacking == PromotionStacking.Exclusive) parts.Add(Strings.PromHeadlineExclusive);
        return string.Join(Strings.PromHeadlineSep3, parts);
    }

    /// <summary>Dates, days and time windows of a schedule, in that order; empty when it always runs.</summary>
    static string ScheduleText(PromotionSchedule s)
    {
        var parts = new List<string>();
        // Either date alone is enough. A missing side leaves that side of the dash empty, so a
        // start date alone gives "start–".
        if (s.StartDate is not null || s.EndDate is not null)
            parts.Add($"{s.StartDate?.ToString("d", Culture)}–{s.EndDate?.ToString("d", Culture)}");
        // Each day's integer value indexes the culture's seven abbreviated day names, which start
        // at Sunday, so the value must lie in 0..6.
        if (s.Days.Count > 0)
            parts.Add(string.Join(Strings.PromHeadlineChannelSep, s.Days.Select(d => Culture.DateTimeFormat.AbbreviatedDayNames[(int)d])));
        // Each window is shown as 24-hour start–end, and windows keep their stored order.
        if (s.TimeWindows.Count > 0)
            parts.Add(string.Join(Strings.PromHeadlineChannelSep, s.TimeWindows.Select(w => w.Start.ToString("HH:mm", Culture) + "–" + w.End.ToString("HH:mm", Culture))));
        // Returns an empty string when no date, day or window is set, which Summary takes as
        // "always runs" and leaves out.
        return string.Join(Strings.PromHeadlineSep3, parts);
    }

    /// <summary>
    /// Four order types get a display name; any other value shows its enum name.
    /// </summary>
    public static string ChannelName(OrderType t) => t switch
    {
        OrderType.QuickSale => Strings.PromChannelAdisyon,
        OrderType.Delivery  => Strings.PromChannelDelivery,
        OrderType.TakeAway  => Strings.PromChannelTakeaway,
        OrderType.DineIn    => Strings.PromChannelTable,
        _                   => t.ToString(),
    };

    /// <summary>Names the categories, then the products a target covers; more than three are shortened to the first three plus a count.</summary>
    static string TargetText(PromotionTarget t, Func<Guid, string?> names)
    {
        // AllProducts wins over any listed ids, so the category and product lists are ignored.
        if (t.AllProducts) return Strings.PromProductsEveryone;
        var parts = new List<string>();
        // Excluded products are never mentioned in the text. An id with no name gets the category
        // fallback, and products below get the product fallback.
        foreach (var id in t.CategoryIds) parts.Add(names(id) ?? Strings.PromCategoryFallback);
        foreach (var id in t.ProductIds) parts.Add(names(id) ?? Strings.PromProductFallback);
        // Example: two categories plus three products make five parts, so the first three are
        // joined, then PromHeadlinePlus and 2. A target with no ids and no AllProducts flag gets
        // the no-match text.
        return parts.Count switch
        {
            0 => Strings.PromNoProductMatched,
            <= 3 => string.Join(Strings.PromHeadlineChannelSep, parts),
            _ => $"{string.Join(Strings.PromHeadlineChannelSep, parts.Take(3))}{Strings.PromHeadlinePlus}{parts.Count - 3}",
        };
    }

    /// <summary>
    /// Any reward kind other than Percent or Amount, FixedPrice included, falls through to the
    /// monetary wording. The percent value uses the fixed headline culture, while money goes
    /// through MoneyMath.Format.
    /// </summary>
    internal static string RewardSummary(PromotionRewardKind kind, decimal value) => kind switch
    {
        PromotionRewardKind.Percent    => Strings.PromRewardPercent + value.ToString(Strings.PromPercentFormat, Culture),
        PromotionRewardKind.Amount     => MoneyMath.Format(value, Strings.PromMoneyFormat) + Strings.PromRewardOff,
        _                              => MoneyMath.Format(value, Strings.PromMoneyFormat) + Strings.PromRewardMonetary,
    };
}
