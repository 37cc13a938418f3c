using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// The whole-order percent/amount discount, shared by
/// both order surfaces (the floor and the counter's <c>OrderPage</c>) so
/// the two entry points can never drift.
///
/// Checkout commands are "on behalf of the customer" — the one actor API 1.1
/// carries PINs for, so a named responder produces a record
/// too.
///
/// A resolved elevation is as suspect in transit as the PIN typed at the
/// gate: past the ruler the record names someone whose PIN
/// just crossed all of those hops unobserved — and, worse, the <i>in-app
/// elevation dialog's own reason box</i> records free text as if a person
/// authored it, forging someone else's PIN over a truthful reason. So when
/// the responder has a configured limit and the request crosses it, their
/// PIN is demanded again, here — a typed PIN is the one artefact in the
/// system that proves <i>this process</i> was handed it.
/// </summary>
internal static class OrderDiscountFlow
{
    /// <summary>Would this request's effect exceed the responder's
    /// configured cap? Kind-aware: a percent is its own ruler; an amount is
    /// worked out against the pre-discount gross the moment it was decided.
    /// No configured cap means no ruler to exceed.</summary>
    public static bool ExceedsLimit(decimal? maxPercent, DiscountRequest r, decimal gross)
    {
        // With no configured cap, any request passes here.
        if (maxPercent is not { } cap) return false;
        // An amount is converted to a percent of gross. For example, 50 off a gross of 200 is 25%.
        // A gross of zero or less counts as 100%, so any cap below 100 is exceeded.
        var percent = r.Kind == DiscountKind.Percent ? r.Value
            : gross <= 0 ? 100m
            : r.Value / gross * 100m;
        // The comparison is strict, so a discount exactly at the cap stays within the limit.
        return percent > cap;
    }

    /// <summary>Apply an order discount through an authorization refusal for
    /// its effect: the actor's own PIN when theirs covers it, otherwise an
    /// inline PIN dialog until someone whose limit does cover the change has
    /// signed for it — or nobody has, and the gesture ends.</summary>
    public static async Task<OrderDto?> ApplyAsync(
        PageContext ctx, Guid orderId, DiscountRequest request, decimal gross,
        string title, CancellationToken ct)
    {
        // The final flag tells the approval run whether someone else's PIN is required. The lambda
        // issues the discount request for each PIN offered.
        var result = await ctx.Approvals.RunAsync(
            Contracts.Permission.ApplyDiscount, title,
            pin => ctx.Api.DiscountOrderAsync(orderId, request, pin, ct),
            ExceedsLimit(ctx.Session.User?.MaxDiscountPercent, request, gross));
        // A run that did not complete yields null, and the caller keeps the order unchanged.
        return result.Completed ? result.Value : null;
    }
}
