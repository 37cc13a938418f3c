/*
 * Holds a fixed catalog of eleven ready-made promotion templates that the server can offer as
 * starting points. Each entry is a PromotionTemplateDto record that carries a template value, a
 * promotion kind, three strings from ezu, a prefilled PromotionDefinitionDto and a list of
 * strings. Nothing here changes at runtime: both members are built once, when the class is first
 * used, and are only read afterwards. In every entry, the template and kind given to the record
 * match the Template and Kind set inside its definition.
 */
namespace Galvotec.Pos.Server.Promotions;

using aua;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Promotions;

/// <summary>
/// Hazır ve başlangıç olarak önerilen promosyon şablonları.
/// </summary>
public static class PromotionTemplates
{
    /// <summary>
    /// Seven-entry string list shared by nine of the eleven templates. BasketThreshold and Coupon
    /// pass their own six-entry arrays instead. BasketThreshold drops ezu.Mi and ezu.ls and adds
    /// ezu.MZ. Coupon drops ezu.Mi, ezu.MJ and ezu.Mj and adds ezu.mb and ezu.mC. This field must
    /// stay above All, because static initializers run in the order they are written, and All reads
    /// this field while it is being built; if the order were reversed, those entries would get
    /// null.
    /// </summary>
    private static readonly string[] Channels =
        [ezu.MI(), ezu.Mi(), ezu.ls(), ezu.MJ(), ezu.Mj(), ezu.MK(), ezu.Mk()];

    /// <summary>
    /// Definitions carry concrete default values. HappyHour gives 20 percent, Monday to Friday,
    /// from 15:00 to 18:00. BuyXPayY is buy 3, pay 2. Gift is buy 2 and get 1, choosing the
    /// cheapest item and adding it automatically. NthItem gives 50 percent off the 2nd item.
    /// BasketThreshold lists its tiers in ascending order, at 500 for 5 percent and 1000 for 10
    /// percent. Coupon uses a zero threshold with a fixed amount of 50 and requires a coupon.
    /// StaffDiscount is the only entry that targets all products and is stackable, capped at 300
    /// and one use per day. CustomerDiscount limits its definition's own Channels to DineIn and is
    /// valid only on a first order, separate from the string list passed to the record.
    /// </summary>
    public static IReadOnlyList<PromotionTemplateDto> All { get; } =
    [
        new(PromotionTemplate.HappyHour, PromotionKind.ItemDiscount, ezu.ML(), ezu.Ml(), ezu.MM(),
            new PromotionDefinitionDto
            {
                Name = ezu.ML(), Template = PromotionTemplate.HappyHour, Kind = PromotionKind.ItemDiscount,
                RewardKind = PromotionRewardKind.Percent, RewardValue = 20,
                Target = new PromotionTargetDto(),
                Schedule = new PromotionScheduleDto
                {
                    Days = [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday],
                    TimeWindows = [new PromotionTimeWindowDto { Start = new TimeOnly(15, 0), End = new TimeOnly(18, 0) }],
                },
            }, Channels),

        new(PromotionTemplate.ProductDiscount, PromotionKind.ItemDiscount, ezu.Mm(), ezu.MN(), ezu.Mn(),
            new PromotionDefinitionDto
            {
                Name = ezu.MO(), Template = PromotionTemplate.ProductDiscount, Kind = PromotionKind.ItemDiscount,
                RewardKind = PromotionRewardKind.Percent, RewardValue = 10,
                Target = new PromotionTargetDto(),
            }, Channels),

        new(PromotionTemplate.Bundle, PromotionKind.Bundle, ezu.Mo(), ezu.MP(), ezu.Mp(),
            new PromotionDefinitionDto
            {
                Name = ezu.kf(), Template = PromotionTemplate.Bundle, Kind = PromotionKind.Bundle,
                RewardKind = PromotionRewardKind.FixedPrice, RewardValue = 250,
                Components = [new BundleComponentDto { Label = ezu.MQ() }, new BundleComponentDto { Label = ezu.Mq() }],
            }, Channels),

        new(PromotionTemplate.BuyXPayY, PromotionKind.BuyXPayY, ezu.MR(), ezu.Mr(), ezu.MS(),
            new PromotionDefinitionDto
            {
                Name = ezu.Ms(), Template = PromotionTemplate.BuyXPayY, Kind = PromotionKind.BuyXPayY,
                Target = new PromotionTargetDto(),
                BuyQuantity = 3, PayQuantity = 2,
            }, Channels),

        new(PromotionTemplate.Gift, PromotionKind.BuyXGetY, ezu.MT(), ezu.Mt(), ezu.MU(),
            new PromotionDefinitionDto
            {
                Name = ezu.Mu(), Template = PromotionTemplate.Gift, Kind = PromotionKind.BuyXGetY,
                Target = new PromotionTargetDto(),
                BuyQuantity = 2, GiftQuantity = 1, GiftSelection = GiftSelection.Cheapest,
                AutoAddGift = true,
            }, Channels),

        new(PromotionTemplate.NthItem, PromotionKind.NthItemDiscount, ezu.MV(), ezu.Mv(), ezu.MW(),
            new PromotionDefinitionDto
            {
                Name = ezu.Mw(), Template = PromotionTemplate.NthItem, Kind = PromotionKind.NthItemDiscount,
                Target = new PromotionTargetDto(), NthItem = 2,
                RewardKind = PromotionRewardKind.Percent, RewardValue = 50,
            }, Channels),

        new(PromotionTemplate.BasketThreshold, PromotionKind.BasketDiscount, ezu.MX(), ezu.Mx(), ezu.MY(),
            new PromotionDefinitionDto
            {
                Name = ezu.My(), Template = PromotionTemplate.BasketThreshold, Kind = PromotionKind.BasketDiscount,
                Tiers =
                [
                    new BasketTierDto { Threshold = 500m, Kind = PromotionRewardKind.Percent, Value = 5 },
                    new BasketTierDto { Threshold = 1000m, Kind = PromotionRewardKind.Percent, Value = 10 },
                ],
            }, [ezu.MI(), ezu.MZ(), ezu.MJ(), ezu.Mj(), ezu.MK(), ezu.Mk()]),

        new(PromotionTemplate.Coupon, PromotionKind.BasketDiscount, ezu.Mz(), ezu.mA(), ezu.ma(),
            new PromotionDefinitionDto
            {
                Name = ezu.mB(), Template = PromotionTemplate.Coupon, Kind = PromotionKind.BasketDiscount,
                RequiresCoupon = true,
                Tiers = [ new BasketTierDto { Threshold = 0m, Kind = PromotionRewardKind.Amount, Value = 50 } ],
            }, [ezu.MI(), ezu.ls(), ezu.mb(), ezu.mC(), ezu.MK(), ezu.Mk()]),

        new(PromotionTemplate.StaffDiscount, PromotionKind.ItemDiscount, ezu.mc(), ezu.mD(), ezu.md(),
            new PromotionDefinitionDto
            {
                Name = ezu.mc(), Template = PromotionTemplate.StaffDiscount, Kind = PromotionKind.ItemDiscount,
                RequiresStaff = true,
                RewardKind = PromotionRewardKind.Percent, RewardValue = 50,
                StaffDailyLimitAmount = 300m, StaffDailyLimitCount = 1,
                Target = new PromotionTargetDto { AllProducts = true },
                Stacking = PromotionStacking.Stackable,
            }, Channels),

        new(PromotionTemplate.MemberDiscount, PromotionKind.ItemDiscount, ezu.mE(), ezu.me(), ezu.mF(),
            new PromotionDefinitionDto
            {
                Name = ezu.mf(), Template = PromotionTemplate.MemberDiscount, Kind = PromotionKind.ItemDiscount,
                RequiresLoyaltyMember = true,
                RewardKind = PromotionRewardKind.Percent, RewardValue = 15,
                Target = new PromotionTargetDto(),
            }, Channels),

        new(PromotionTemplate.CustomerDiscount, PromotionKind.BasketDiscount, ezu.mG(), ezu.mg(), ezu.mH(),
            new PromotionDefinitionDto
            {
                Name = ezu.mh(), Template = PromotionTemplate.CustomerDiscount, Kind = PromotionKind.BasketDiscount,
                RequiresCustomer = true, FirstOrderOnly = true,
                Channels = [OrderType.DineIn],
                Tiers = [ new BasketTierDto { Threshold = 0m, Kind = PromotionRewardKind.Percent, Value = 10 } ],
            }, Channels),
    ];
}
