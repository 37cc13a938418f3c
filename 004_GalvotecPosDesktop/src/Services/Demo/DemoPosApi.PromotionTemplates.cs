/*
 * Supplies the demo API's shared call wrapper and a fixed catalog of promotion templates. Run
 * delays each call by one scheduler hop, can fail as an unreachable backend, and otherwise runs
 * the work under the class's lock. The catalog is built once in a static constructor: each entry
 * goes through Create, which stamps the entry's template and kind onto its definition and attaches
 * the shared key array.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    // ----------------------------------------------------------------
    // Plumbing

    private async Task<T> Run<T>(Func<T> work, CancellationToken ct)
    {
        // Yielding first means a caller's await never completes synchronously, so callers see the
        // same asynchronous behaviour as a real network call.
        await Task.Yield();
        // The offline check runs before the lock is taken. It throws HttpRequestException carrying
        // ServiceUnavailable, so callers take the same path as for a real backend failure.
        if (SimulateOffline)
            throw new HttpRequestException("Demo: backend unreachable", null, HttpStatusCode.ServiceUnavailable);
        // The work delegate runs synchronously inside the lock, so calls that share _lock cannot
        // interleave their reads and writes.
        lock (_lock) { return work(); }
    }
}

internal static class PromotionTemplateCatalog
{
    /// <summary>
    /// One array instance is handed to every template DTO, so all entries share the same key list.
    /// </summary>
    private static readonly string[] _templateKeys;
    /// <summary>
    /// The template DTOs built once by the static constructor and exposed through All.
    /// </summary>
    private static readonly IReadOnlyList<PromotionTemplateDto> _templates;

    private static PromotionTemplateDto Create(
        PromotionTemplate template, PromotionKind kind, string nameKey, string summaryKey, string hintKey, PromotionDefinitionDto definition)
    {
        // The with expression copies the definition and overwrites Template and Kind with the
        // arguments. The stored definition therefore agrees with its entry even when the
        // initializer leaves them unset.
        return new PromotionTemplateDto(template, kind, nameKey, summaryKey, hintKey, definition with { Template = template, Kind = kind }, _templateKeys);
    }

    /// <summary>
    /// Each read returns the same list instance. The static constructor has already run by the time
    /// it is first read.
    /// </summary>
    public static IReadOnlyList<PromotionTemplateDto> All => _templates;

    /// <summary>
    /// Order matters here: Create reads _templateKeys, so the array must be assigned before
    /// _templates is built. Otherwise every DTO would receive null.
    /// </summary>
    static PromotionTemplateCatalog()
    {
        // This local is used only by the servers-choice entry, as its StaffDailyLimitAmount.
        int staffDailyLimit = 300;
        _templateKeys = new string[] { "template.qr", "template.cheapest-half", "template.points-per", "template.staff-meal", "template.servers-choice", "template.stamp-card", "template.card-reload" };
        // Eleven entries, each with "manual_price" as its hint key. Template values are not
        // unique: NthItem and BuyXPayY each appear twice with different kinds, so a lookup by
        // template alone can match more than one entry. Entries without a Target keep the DTO's
        // default, and only servers-choice sets AllProducts.
        _templates =
        [
            Create(PromotionTemplate.HappyHour, PromotionKind.ItemDiscount, "promo.template.happy-hour.name", "promo.template.happy-hour.summary", "manual_price", new PromotionDefinitionDto
            {
                Name = "promo.template.happy-hour.name",
                Target = new PromotionTargetDto(),
                RewardValue = 20m,
                Schedule = new PromotionScheduleDto { TimeWindows = [new PromotionTimeWindowDto { Start = new TimeOnly(15, 0), End = new TimeOnly(18, 0) }] },
            }),
            Create(PromotionTemplate.NthItem, PromotionKind.ItemDiscount, "promo.template.half-price.name", "promo.template.half-price.summary", "manual_price", new PromotionDefinitionDto
            {
                Name = "promo.template.half-price.name",
                Target = new PromotionTargetDto(),
                RewardValue = 50m,
            }),
            Create(PromotionTemplate.Bundle, PromotionKind.Bundle, "promo.template.bundle.name", "promo.template.bundle.summary", "manual_price", new PromotionDefinitionDto
            {
                Name = "promo.template.bundle.name",
                RewardKind = PromotionRewardKind.FixedPrice,
                RewardValue = 250m,
                Components = [new BundleComponentDto { Label = "promo.template.step.burger-lunch" }, new BundleComponentDto { Label = "promo.template.step.drink" }],
            }),
            Create(PromotionTemplate.BuyXPayY, PromotionKind.BuyXGetY, "promo.template.buy-x-y.name", "promo.template.buy-x-y.summary", "manual_price", new PromotionDefinitionDto
            {
                Name = "promo.template.buy-x-y.name",
                Target = new PromotionTargetDto(),
                BuyQuantity = 3,
                PayQuantity = 2,
            }),
            Create(PromotionTemplate.BuyXPayY, PromotionKind.BuyXPayY, "promo.template.buy-x-free-y.name", "promo.template.buy-x-free-y.summary", "manual_price", new PromotionDefinitionDto
            {
                Name = "promo.template.buy-x-free-y.name",
                Target = new PromotionTargetDto(),
                BuyQuantity = 2,
                GiftSelection = GiftSelection.FixedProduct,
            }),
            Create(PromotionTemplate.NthItem, PromotionKind.NthItemDiscount, "promo.template.nth-item.name", "promo.template.nth-item.summary", "manual_price", new PromotionDefinitionDto
            {
                Name = "promo.template.nth-item.name",
                Target = new PromotionTargetDto(),
                NthItem = 2,
                RewardValue = 50m,
            }),
            Create(PromotionTemplate.LadderDiscount, PromotionKind.BasketDiscount, "promo.template.basket-tier.name", "promo.template.basket-tier.summary", "manual_price", new PromotionDefinitionDto
            {
                Name = "promo.template.basket-tier.name",
                Tiers = [new BasketTierDto { Threshold = 500m, Value = 5m }],
            }),
            Create(PromotionTemplate.Coupon, PromotionKind.BasketDiscount, "promo.template.coupon-basket.name", "promo.template.coupon-basket.summary", "manual_price", new PromotionDefinitionDto
            {
                Name = "promo.template.coupon-basket.name",
                RequiresCoupon = true,
                Tiers = [new BasketTierDto { Threshold = 0m, Kind = PromotionRewardKind.Amount, Value = 50m }],
            }),
            Create(PromotionTemplate.StaffDiscount, PromotionKind.ItemDiscount, "promo.template.servers-choice.name", "promo.template.servers-choice.summary", "manual_price", new PromotionDefinitionDto
            {
                Name = "promo.template.servers-choice.name",
                RequiresStaff = true,
                RewardValue = 50m,
                StaffDailyLimitAmount = staffDailyLimit,
                Target = new PromotionTargetDto { AllProducts = true },
            }),
            Create(PromotionTemplate.MemberDiscount, PromotionKind.ItemDiscount, "promo.template.loyalty-member.name", "promo.template.loyalty-member.summary", "manual_price", new PromotionDefinitionDto
            {
                Name = "promo.template.loyalty-member.name",
                RequiresLoyaltyMember = true,
                RewardValue = 15m,
                Target = new PromotionTargetDto(),
            }),
            Create(PromotionTemplate.CustomerDiscount, PromotionKind.BasketDiscount, "promo.template.first-order-delivery.name", "promo.template.first-order-delivery.summary", "manual_price", new PromotionDefinitionDto
            {
                Name = "promo.template.first-order-delivery.name",
                RequiresCustomer = true,
                FirstOrderOnly = true,
                Channels = [OrderType.Delivery],
                Tiers = [new BasketTierDto { Threshold = 0m, Value = 10m }],
            }),
        ];
    }
}
