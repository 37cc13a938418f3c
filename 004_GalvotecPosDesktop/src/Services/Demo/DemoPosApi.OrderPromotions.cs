using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Desktop.Services.Api;
using DemoPromotionEvaluation = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.PromotionResultDto;
using DemoPromotionState = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.TrackedEntry;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    /// <summary>
    /// Builds the discount summary from a fresh evaluation plus the stored per-order state. The
    /// order snapshot is included only when includeSnapshot is true, which every mutating call
    /// passes.
    /// </summary>
    private OrderPromotionsDto BuildOrderPromotions(DemoOrder order, bool includeSnapshot)
    {
        DemoPromotionState state = GetPromotionState(order.Id);
        DemoPromotionEvaluation evaluation = EvaluatePromotions(order);
        // The line total is the sum of the per-line amounts, and gift suggestions are always empty
        // here.
        return new OrderPromotionsDto(order.Id, order.Number, order.Status == OrderStatus.Cancelled, order.Status == OrderStatus.Cancelled ? order.UpdatedAt : null, DateTimeOffset.Now, evaluation.TotalDiscount, evaluation.Lines.Sum(l => l.Amount), evaluation.BasketDiscount, evaluation.BasketLabel, evaluation.Applied, evaluation.Lines, state.Suppressed.ToList(), state.CouponCode, state.StaffUserId, state.StaffName, state.LoyaltyMember, Array.Empty<GiftSuggestionDto>(), evaluation.Hints, includeSnapshot ? BuildOrderSnapshot(order) : null);
    }

    internal Task? OrderPromotionsGate { get => _orderPromotionsGate; set => _orderPromotionsGate = value; }

    public async Task<OrderPromotionsDto> GetOrderPromotionsAsync(Guid orderId, CancellationToken ct = default)
    {
        // The gate is read once into a local, so clearing the property while this call waits does
        // not change which task is awaited.
        Task? gate = OrderPromotionsGate;
        if (gate is not null)
        {
            // Promotions are built only after the gate task finishes. A faulted gate rethrows here
            // and no result is built.
            await gate;
        }
        return await RunAsync(() => BuildOrderPromotions(GetOrder(orderId), false));
    }

    public Task<OrderPromotionsDto> SetOrderCouponAsync(Guid orderId, string code, CancellationToken ct = default)
    {
        return RunAsync(() => ApplyOrderCoupon(orderId, code));
    }

    public Task<OrderPromotionsDto> RemoveOrderCouponAsync(Guid orderId, CancellationToken ct = default)
    {
        return RunAsync(() => RemoveOrderCoupon(orderId));
    }

    public Task<OrderPromotionsDto> RemoveOrderPromotionAsync(Guid orderId, Guid promotionId, string reason, string approvalPin, CancellationToken ct = default)
    {
        return RunAsync(() =>
        {
            DemoOrder order = GetOrder(orderId);
            EnsureOrderEditable(order);
            RequirePermission(Permission.ManageCampaigns, approvalPin, false);
            // The reason is checked after the PIN, so a bad PIN fails before a blank reason does.
            // A reason of only whitespace counts as missing, and a valid one is stored trimmed.
            if (string.IsNullOrWhiteSpace(reason))
            {
                throw CreateApiException(DemoTexts.ReasonRequiredCode(), DemoTexts.ReasonRequiredMessage(), HttpStatusCode.UnprocessableEntity);
            }
            DemoPromotionState state = GetPromotionState(order.Id);
            // Any earlier suppression of this promotion is dropped first, so each promotion has at
            // most one entry, and removing it again replaces the stored reason, user and time.
            state.Suppressed.RemoveAll(x => x.PromotionId == promotionId);
            state.Suppressed.Add(new SuppressedPromotionDto(promotionId, GetPromotion(promotionId).Definition.Name, reason.Trim(), GetCurrentUser().Name, DateTimeOffset.Now));
            MarkOrderChanged(order, DemoTexts.PromotionsChangedNote());
            return BuildOrderPromotions(order, true);
        });
    }

    public Task<OrderPromotionsDto> RestoreOrderPromotionAsync(Guid orderId, Guid promotionId, string approvalPin, CancellationToken ct = default)
    {
        return RunAsync(() =>
        {
            DemoOrder order = GetOrder(orderId);
            // Unlike removal, restoring a promotion does not check that the order is editable and
            // needs no reason.
            RequirePermission(Permission.ManageCampaigns, approvalPin, false);
            // Restoring a promotion that is not suppressed removes nothing but still marks the
            // order changed.
            GetPromotionState(order.Id).Suppressed.RemoveAll(x => x.PromotionId == promotionId);
            MarkOrderChanged(order, DemoTexts.PromotionsChangedNote());
            return BuildOrderPromotions(order, true);
        });
    }

    public Task<OrderPromotionsDto> SetStaffDiscountAsync(Guid orderId, Guid staffUserId, string approvalPin, CancellationToken ct = default)
    {
        return RunAsync(() =>
        {
            DemoOrder order = GetOrder(orderId);
            EnsureOrderEditable(order);
            RequirePermission(Permission.ApplyDiscount, approvalPin, true);
            // An unknown staff id fails with 404 before any state is changed.
            DemoUser staff = _users.GetValueOrDefault(staffUserId) ?? throw CreateApiException(DemoTexts.StaffNotFoundCode(), DemoTexts.StaffNotFoundMessage(), HttpStatusCode.NotFound);
            DemoPromotionState state = GetPromotionState(order.Id);
            state.StaffUserId = staff.Id;
            state.StaffName = staff.Name;
            MarkOrderChanged(order, DemoTexts.PromotionsChangedNote());
            return BuildOrderPromotions(order, true);
        });
    }

    public Task<OrderPromotionsDto> ClearStaffDiscountAsync(Guid orderId, CancellationToken ct = default)
    {
        return RunAsync(() =>
        {
            DemoOrder order = GetOrder(orderId);
            DemoPromotionState state = GetPromotionState(order.Id);
            state.StaffUserId = null;
            state.StaffName = null;
            MarkOrderChanged(order, DemoTexts.PromotionsChangedNote());
            return BuildOrderPromotions(order, true);
        });
    }

    public Task<OrderPromotionsDto> SetLoyaltyMemberAsync(Guid orderId, string qrToken, CancellationToken ct = default)
    {
        return RunAsync(() =>
        {
            DemoOrder order = GetOrder(orderId);
            EnsureOrderEditable(order);
            GetPromotionState(order.Id).LoyaltyMember = DemoTexts.LoyaltyMemberUnresolved();
            MarkOrderChanged(order, DemoTexts.PromotionsChangedNote());
            return BuildOrderPromotions(order, true);
        });
    }

    public Task<OrderPromotionsDto> ClearLoyaltyMemberAsync(Guid orderId, CancellationToken ct = default)
    {
        return RunAsync(() =>
        {
            DemoOrder order = GetOrder(orderId);
            GetPromotionState(order.Id).LoyaltyMember = null;
            MarkOrderChanged(order, DemoTexts.PromotionsChangedNote());
            return BuildOrderPromotions(order, true);
        });
    }

    public Task<OrderPromotionsDto> RecalculateOrderPromotionsAsync(Guid orderId, CancellationToken ct = default)
    {
        return RunAsync(() =>
        {
            // The promotions are refreshed before evaluation, so the result reflects the current
            // promotion set rather than the last loaded one.
            RefreshPromotions();
            return BuildOrderPromotions(GetOrder(orderId), true);
        });
    }

    internal (IReadOnlyDictionary<Guid, decimal> LineAmounts, decimal BasketAmount) GetDiscountAmounts(DemoOrder order)
    {
        DemoPromotionEvaluation evaluation = EvaluatePromotions(order);
        // ToDictionary throws if two evaluated lines share a LineId.
        return (evaluation.Lines.ToDictionary(l => l.LineId, l => l.Amount), evaluation.BasketDiscount);
    }

    /// <summary>
    /// A promotion counts as active only when it is not archived and its definition is marked
    /// active.
    /// </summary>
    private IEnumerable<(Guid Key, PromotionDefinitionDto Promotion)> GetActivePromotions() =>
        GetPromotions().Where(p => !p.IsArchived && p.Definition.IsActive).Select(p => (p.Id, p.Definition));
}
