using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Tests.Core;

public sealed class CashTests
{
    [Fact]
    public void Closing_counts_the_drawer_against_opening_sales_and_movements()
    {
        var ctx = OrderKit.Ctx();
        var session = CashRegisterSession.Open("Kasa 1", 200m, OrderKit.Day, null, ctx);
        session.AddMovement(CashMovementType.In, 50m, "Bozuk para", ctx);
        session.AddMovement(CashMovementType.Out, 300m, "Tedarikçi", ctx);

        session.Close(1000m, [new CashCount(200m, 4), new CashCount(50m, 2), new CashCount(10m, 0)], null, "Gün sonu", ctx);

        Assert.Equal(950m, session.ExpectedCash);
        Assert.Equal(900m, session.CountedCash);
        Assert.Equal(-50m, session.Difference);
        Assert.Equal(2, session.CountLines.Count);
        Assert.Equal(CashSessionStatus.Closed, session.Status);
        OrderKit.Throws("cash_session_closed", () => session.AddMovement(CashMovementType.In, 5m, "Geç", ctx));
    }

    [Fact]
    public void Cash_rules_reject_bad_amounts_and_withdrawals_over_the_limit_without_approval()
    {
        var now = OrderKit.Ctx().Now;
        var cashier = new OpContext(Guid.NewGuid(), "Kasiyer", [Permission.OpenShift, Permission.CloseShift], now);
        OrderKit.Throws("amount_invalid", () => CashRegisterSession.Open("Kasa", -1m, OrderKit.Day, null, cashier));

        var session = CashRegisterSession.Open("Kasa", 100m, OrderKit.Day, null, cashier);
        OrderKit.Throws("reason_required", () => session.AddMovement(CashMovementType.Out, 10m, "  ", cashier));
        OrderKit.Throws("approval_required", () => session.AddWithdrawal(600m, "Avans", null, "Ayşe", null, 500m, cashier));
        OrderKit.Throws("amount_invalid", () => session.Close(0m, [], null, null, cashier));

        var manager = new Approver(Guid.NewGuid(), "Müdür", new HashSet<Permission> { Permission.ManageSettings }, RoleLimits.Unlimited);
        var approved = new OpContext(cashier.UserId, cashier.UserName, cashier.Permissions, now, approver: manager);
        var withdrawal = session.AddWithdrawal(600m, "Avans", null, "Ayşe", null, 500m, approved);
        Assert.Equal(manager.UserId, withdrawal.ApprovedByUserId);
        Assert.Equal(600m, session.MovementsOut);
    }

    [Fact]
    public void An_owner_draw_is_reversed_only_once()
    {
        var ctx = OrderKit.Ctx();
        var owner = new Approver(Guid.NewGuid(), "Patron", new HashSet<Permission> { Permission.OwnerCash }, RoleLimits.Unlimited);
        var approved = new OpContext(ctx.UserId, ctx.UserName, ctx.Permissions, ctx.Now, approver: owner);
        var session = CashRegisterSession.Open("Kasa 1", 200m, OrderKit.Day, null, ctx);
        var draw = session.AddOwnerDraw(100m, new OwnerAccount("Patron", OwnerAccountKind.Bank), null, approved);

        session.AddOwnerDrawReversal(draw, approved);

        OrderKit.Throws("cash_owner_draw_not_reversible", () => session.AddOwnerDrawReversal(draw, approved));
        Assert.Equal(100m, session.MovementsIn);
    }
}
