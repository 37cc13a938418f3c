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
    /// Channel keys shared by most templates; EndOfDay and CouponBasket pass their own arrays
    /// instead, so adding a key here does not reach those two. The ezu calls return the strings at
    /// run time, and their values are not spelled out in this file.
    /// </summary>
    private static readonly string[] Channels =
        [ezu.MI(), ezu.Mi(), ezu.ls(), ezu.MJ(), ezu.Mj(), ezu.MK(), ezu.Mk()];

    public static IReadOnlyList<PromotionTemplateDto> All { get; } =
    [
        new(PromotionTemplate.HappyHour, PromotionKind.BuyN, ezu.ML(), ezu.Ml(), ezu.MM(),
            new PromotionDefinitionDto
            {
                Name = ezu.ML(), Template = PromotionTemplate.HappyHour, Kind = PromotionKind.BuyN,
                RewardKind = PromotionRewardKind.Percent, RewardValue = 20,
                Target = new PromotionTargetDto(),
                Schedule = new PromotionScheduleDto
                {
                    Days = [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday],
                    TimeWindows = [new PromotionTimeWindowDto { Start = new TimeOnly(15, 0), End = new TimeOnly(18, 0) }],
                },
            }, Channels),

        new(PromotionTemplate.OpenDayDiscount, PromotionKind.BuyN, ezu.Mm(), ezu.MN(), ezu.Mn(),
            new PromotionDefinitionDto
            {
                Name = ezu.MO(), Template = PromotionTemplate.OpenDayDiscount, Kind = PromotionKind.BuyN,
                RewardKind = PromotionRewardKind.Percent, RewardValue = 10,
                Target = new PromotionTargetDto(),
            }, Channels),

        new(PromotionTemplate.Combo, PromotionKind.Bundle, ezu.Mo(), ezu.MP(), ezu.Mp(),
            new PromotionDefinitionDto
            {
                Name = ezu.kf(), Template = PromotionTemplate.Combo, Kind = PromotionKind.Bundle,
                RewardKind = PromotionRewardKind.SpecialPrice, RewardValue = 250,
                Components = [new BundleComponentDto { Label = ezu.MQ() }, new BundleComponentDto { Label = ezu.Mq() }],
            }, Channels),

        new(PromotionTemplate.Tasting, PromotionKind.BuyXPayY, ezu.MR(), ezu.Mr(), ezu.MS(),
            new PromotionDefinitionDto
            {
                Name = ezu.Ms(), Template = PromotionTemplate.Tasting, Kind = PromotionKind.BuyXPayY,
                Target = new PromotionTargetDto(),
                BuyQuantity = 3, PayQuantity = 2,
            }, Channels),

        new(PromotionTemplate.BuyAndGet, PromotionKind.BuyAndGet, ezu.MT(), ezu.Mt(), ezu.MU(),
            new PromotionDefinitionDto
            {
                Name = ezu.Mu(), Template = PromotionTemplate.BuyAndGet, Kind = PromotionKind.BuyAndGet,
                Target = new PromotionTargetDto(),
                BuyQuantity = 2, GiftQuantity = 1, GiftSelection = GiftSelection.SelectedCatalog,
                AutoAddGift = true,
            }, Channels),

        new(PromotionTemplate.SecondForHalf, PromotionKind.Nth, ezu.MV(), ezu.Mv(), ezu.MW(),
            new PromotionDefinitionDto
            {
                Name = ezu.Mw(), Template = PromotionTemplate.SecondForHalf, Kind = PromotionKind.Nth,
                Target = new PromotionTargetDto(), NthItem = 2,
                RewardKind = PromotionRewardKind.Percent, RewardValue = 50,
            }, Channels),

        new(PromotionTemplate.EndOfDay, PromotionKind.Clearance, ezu.MX(), ezu.Mx(), ezu.MY(),
            new PromotionDefinitionDto
            {
                Name = ezu.My(), Template = PromotionTemplate.EndOfDay, Kind = PromotionKind.Clearance,
                Tiers =
                [
                    new BasketTierDto { Threshold = 500m, Kind = PromotionRewardKind.Percent, Value = 5 },
                    new BasketTierDto { Threshold = 1000m, Kind = PromotionRewardKind.Percent, Value = 10 },
                ],
            }, [ezu.MI(), ezu.MZ(), ezu.MJ(), ezu.Mj(), ezu.MK(), ezu.Mk()]),

        new(PromotionTemplate.CouponBasket, PromotionKind.Clearance, ezu.Mz(), ezu.mA(), ezu.ma(),
            new PromotionDefinitionDto
            {
                Name = ezu.mB(), Template = PromotionTemplate.CouponBasket, Kind = PromotionKind.Clearance,
                RequiresCoupon = true,
                Tiers = [ new BasketTierDto { Threshold = 0m, Kind = PromotionRewardKind.Amount, Value = 50 } ],
            }, [ezu.MI(), ezu.ls(), ezu.mb(), ezu.mC(), ezu.MK(), ezu.Mk()]),

        new(PromotionTemplate.StaffParticipation, PromotionKind.BuyN, ezu.mc(), ezu.mD(), ezu.md(),
            new PromotionDefinitionDto
            {
                Name = ezu.mc(), Template = PromotionTemplate.StaffParticipation, Kind = PromotionKind.BuyN,
                RequiresStaff = true,
                RewardKind = PromotionRewardKind.Percent, RewardValue = 50,
                StaffDailyLimitAmount = 300m, StaffDailyLimitCount = 1,
                Target = new PromotionTargetDto { AllProducts = true },
                Stacking = PromotionStacking.StackAll,
            }, Channels),

        new(PromotionTemplate.LoyaltyPrice, PromotionKind.BuyN, ezu.mE(), ezu.me(), ezu.mF(),
            new PromotionDefinitionDto
            {
                Name = ezu.mf(), Template = PromotionTemplate.LoyaltyPrice, Kind = PromotionKind.BuyN,
                RequiresLoyaltyMember = true,
                RewardKind = PromotionRewardKind.Percent, RewardValue = 15,
                Target = new PromotionTargetDto(),
            }, Channels),

        new(PromotionTemplate.WelcomeDiscount, PromotionKind.Clearance, ezu.mG(), ezu.mg(), ezu.mH(),
            new PromotionDefinitionDto
            {
                Name = ezu.mh(), Template = PromotionTemplate.WelcomeDiscount, Kind = PromotionKind.Clearance,
                RequiresCustomer = true, FirstOrderOnly = true,
                Channels = [OrderType.Dine],
                Tiers = [ new BasketTierDto { Threshold = 0m, Kind = PromotionRewardKind.Percent, Value = 10 } ],
            }, Channels),
    ];
}
