using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Promotions;

namespace Galvotec.Tests.Core;

public sealed class PromotionTests
{
    private static PromotionContext ContextOf(Order order) => new()
    {
        Now = order.OpenedAt,
        OrderOpenedAt = order.OpenedAt,
        OrderType = order.Type,
        Lines = order.ActiveLines.Select(l => new PromotionLineInput
        {
            LineId = l.Id, LineNo = l.LineNo, ProductId = l.ProductId, ProductName = l.ProductName,
            Quantity = l.Quantity, UnitPrice = l.UnitPrice, AddedAt = l.AddedAt,
            ManualDiscountAmount = l.ManualDiscountAmount, IsComplimentary = l.IsComplimentary,
        }).ToList(),
    };

    [Fact]
    public void Engine_result_lands_on_the_lines_and_the_order_total_and_freezes_with_the_first_payment()
    {
        var ctx = OrderKit.Ctx();
        var order = OrderKit.Open(ctx);
        var line = order.AddLine(OrderKit.Draft("Burger", 100m, 2), ctx);
        var rule = new PromotionRule
        {
            Id = Guid.NewGuid(), Name = "Öğle %10", Kind = PromotionKind.ItemDiscount,
            RewardKind = PromotionRewardKind.Percent, RewardValue = 10m,
        };

        var evaluation = PromotionEngine.Evaluate([rule], ContextOf(order));
        order.ApplyPromotions(evaluation, ctx.Now);

        Assert.Equal(20m, line.PromotionDiscountAmount);
        Assert.Equal(rule.Id, line.PromotionId);
        Assert.Equal(180m, order.TotalAmount);
        Assert.Equal(rule.Id, Assert.Single(order.AppliedPromotions).PromotionId);

        order.AddPayment(new PaymentDraft(PaymentType.Cash, 50m), null, null, ctx);
        Assert.True(order.PromotionsFrozen);
        OrderKit.Throws("promotion_frozen", () => order.ApplyPromotions(PromotionEvaluation.Empty, ctx.Now));
    }

    [Fact]
    public void Suppressed_and_channel_limited_rules_are_not_applied()
    {
        var ctx = OrderKit.Ctx();
        var order = OrderKit.Open(ctx);
        order.AddLine(OrderKit.Draft("Tost", 50m, 1), ctx);
        var rule = new PromotionRule
        {
            Id = Guid.NewGuid(), Name = "Paket %20", Kind = PromotionKind.ItemDiscount,
            RewardKind = PromotionRewardKind.Percent, RewardValue = 20m, Channels = [OrderType.TakeAway],
        };
        Assert.Empty(PromotionEngine.Evaluate([rule], ContextOf(order)).Lines);

        var dineIn = rule with { Channels = [OrderType.DineIn] };
        order.SuppressPromotion(dineIn.Id, dineIn.Name, "Müşteri istemedi", ctx);
        var suppressed = ContextOf(order) with { SuppressedPromotionIds = order.SuppressedPromotions.Select(s => s.PromotionId).ToHashSet() };
        Assert.Empty(PromotionEngine.Evaluate([dineIn], suppressed).Lines);
    }

    [Fact]
    public void Central_promotion_archived_then_sent_again_comes_back_active()
    {
        var ctx = OrderKit.Ctx();
        var rule = new PromotionRule
        {
            Name = "Merkez %10", Kind = PromotionKind.ItemDiscount,
            RewardKind = PromotionRewardKind.Percent, RewardValue = 10m,
        };
        var promotion = Promotion.CreateCentral(rule, Guid.NewGuid(), 1, ctx);

        promotion.ArchiveCentral(ctx);
        promotion.UpdateCentral(rule, 2, ctx);

        Assert.False(promotion.IsArchived);
        Assert.True(promotion.IsActive);
    }
}
