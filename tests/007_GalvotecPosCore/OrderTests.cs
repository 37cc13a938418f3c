using Galvotec.Pos.Contracts;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Tests.Core;

public sealed class OrderTests
{
    [Fact]
    public void Totals_apply_line_and_order_discounts_then_service_charge_and_cash_gives_change_before_close()
    {
        var ctx = OrderKit.Ctx();
        var order = OrderKit.Open(ctx, serviceCharge: 10m);
        var tea = order.AddLine(OrderKit.Draft("Çay", 20m, 2), ctx);       // 40
        order.AddLine(OrderKit.Draft("Kebap", 100m, 1), ctx);              // 100
        order.ApplyLineDiscount(tea.Id, DiscountKind.Percent, 25m, "Müdavim", ctx); // tea 30
        order.ApplyDiscount(DiscountKind.Amount, 10m, "Gecikme", ctx);     // 130 - 10 = 120

        Assert.Equal(130m, order.Subtotal);
        Assert.Equal(10m, order.DiscountAmount);
        Assert.Equal(12m, order.ServiceChargeAmount);
        Assert.Equal(132m, order.TotalAmount);
        Assert.Equal(132m, order.GetEffectiveLineAmounts().Values.Sum());

        var cash = order.AddPayment(new PaymentDraft(PaymentType.Cash, 150m), null, null, ctx);
        Assert.Equal(132m, cash.Amount);
        Assert.Equal(18m, cash.ChangeGiven);
        Assert.Equal(0m, order.Balance);

        order.Close(ctx);
        Assert.Equal(OrderStatus.Closed, order.Status);
        Assert.False(order.IsEditable);
    }

    [Fact]
    public void Payments_reject_what_the_order_rules_forbid()
    {
        var ctx = OrderKit.Ctx();
        var order = OrderKit.Open(ctx);
        var line = order.AddLine(OrderKit.Draft("Pide", 80m, 1), ctx);

        OrderKit.Throws("payment_exceeds_balance", () => order.AddPayment(new PaymentDraft(PaymentType.CreditCard, 90m), null, null, ctx));
        OrderKit.Throws("meal_card_type_required", () => order.AddPayment(new PaymentDraft(PaymentType.MealCard, 10m), null, null, ctx));
        OrderKit.Throws("payment_customer_required", () => order.AddPayment(new PaymentDraft(PaymentType.OnAccount, 10m), null, null, ctx));
        OrderKit.Throws("payment_selection_mismatch",
            () => order.AddPayment(new PaymentDraft(PaymentType.CreditCard, 50m), [new LineSelection(line.Id)], null, ctx));
        OrderKit.Throws("order_balance_not_zero", () => order.Close(ctx));

        var card = order.AddPayment(new PaymentDraft(PaymentType.CreditCard, 50m), null, null, ctx);
        Assert.Equal(OrderStatus.PartiallyPaid, order.Status);
        // The paid part may not be taken back by voiding the line it pays for.
        OrderKit.Throws("order_total_below_paid", () => order.VoidLine(line.Id, "Yanlış", ctx));
        Assert.False(line.IsVoided);

        order.VoidPayment(card.Id, "Kart geri", ctx);
        Assert.Equal(OrderStatus.Open, order.Status);
        OrderKit.Throws("payment_already_voided", () => order.VoidPayment(card.Id, "Tekrar", ctx));
    }

    [Fact]
    public void Line_selection_payment_settles_only_the_selected_quantity()
    {
        var ctx = OrderKit.Ctx();
        var order = OrderKit.Open(ctx);
        var beer = order.AddLine(OrderKit.Draft("Bira", 50m, 3), ctx);

        var payment = order.AddPayment(new PaymentDraft(PaymentType.CreditCard, 100m), [new LineSelection(beer.Id, 2m)], null, ctx);

        var settled = Assert.Single(order.Lines, l => l.SettledByPaymentId == payment.Id);
        Assert.Equal(2m, settled.Quantity);
        Assert.Equal(1m, beer.Quantity);
        Assert.Equal(50m, order.Balance);
        OrderKit.Throws("order_line_settled", () => order.VoidLine(settled.Id, "İptal", ctx));
    }

    [Fact]
    public void Role_limits_and_permissions_guard_discounts_comps_and_opening()
    {
        var now = DateTimeOffset.Parse("2026-03-02T12:00:00+03:00");
        var waiter = new OpContext(Guid.NewGuid(), "Garson", [Permission.OrderCreate, Permission.ApplyDiscount, Permission.Comp], now,
            limits: new RoleLimits(MaxDiscountPercent: 10m, DailyCompLimit: 50m), compUsedToday: 40m);
        var order = OrderKit.Open(OrderKit.Ctx());
        var line = order.AddLine(OrderKit.Draft("Künefe", 60m, 1), waiter);

        OrderKit.Throws("discount_limit_exceeded", () => order.ApplyLineDiscount(line.Id, DiscountKind.Amount, 12m, "Fazla", waiter));
        OrderKit.Throws("comp_limit_exceeded", () => order.CompLine(line.Id, "İkram", waiter));
        OrderKit.Throws("percent_invalid", () => order.ApplyDiscount(DiscountKind.Percent, 120m, "Hata", OrderKit.Ctx()));
        Assert.Throws<PermissionDeniedException>(() => order.VoidPayment(Guid.NewGuid(), "x", waiter));

        order.CompLine(line.Id, "İkram", OrderKit.Ctx());
        Assert.Equal(0m, order.TotalAmount);
        OrderKit.Throws("discount_not_allowed_on_comp", () => order.ApplyLineDiscount(line.Id, DiscountKind.Percent, 5m, "x", OrderKit.Ctx()));

        OrderKit.Throws("order_table_required", () => Order.Open(new OrderOpenSpec(2, OrderKit.Day, OrderType.DineIn), OrderKit.Ctx()));
        OrderKit.Throws("order_channel_required", () => Order.Open(new OrderOpenSpec(3, OrderKit.Day, OrderType.Channel), OrderKit.Ctx()));
    }

    [Fact]
    public void Cancel_voids_the_lines_and_a_closed_fiscal_sale_cannot_simply_reopen()
    {
        var ctx = OrderKit.Ctx();
        var order = OrderKit.Open(ctx);
        order.AddLine(OrderKit.Draft("Ayran", 15m, 1), ctx);
        order.SendToKitchen(ctx);
        order.Cancel("Müşteri vazgeçti", ctx);
        Assert.Equal(OrderStatus.Cancelled, order.Status);
        Assert.All(order.Lines, l => Assert.True(l.IsVoided));

        var paid = OrderKit.Open(ctx);
        paid.AddLine(OrderKit.Draft("Ayran", 15m, 1), ctx);
        paid.AddPayment(new PaymentDraft(PaymentType.Cash, 15m), null, null, ctx);
        OrderKit.Throws("order_has_payments", () => paid.Cancel("x", ctx));
        paid.Close(ctx, new FiscalStamp("0042", 7, "EKU1"));
        Assert.Equal("0042", paid.FiscalReceiptNo);
        Assert.Equal("0042", Assert.Single(paid.Payments).FiscalReceiptNo);
        OrderKit.Throws("fiscal_cancel_required", () => paid.Reopen(ctx));
    }

    [Fact]
    public void Time_charge_bills_elapsed_units_and_must_stop_before_close()
    {
        var ctx = OrderKit.Ctx();
        var order = OrderKit.Open(ctx);
        var rule = new TimeChargeRule(UnitMinutes: 60, ToleranceMinutes: 10, MinimumUnits: 1);
        var line = order.StartTimeCharge(OrderKit.Draft("Bilardo", 120m, 1), rule, ctx);
        OrderKit.Throws("time_charge_already_running", () => order.StartTimeCharge(OrderKit.Draft("Bilardo", 120m, 1), rule, ctx));

        Assert.True(order.RefreshTimeCharges(ctx.Now.AddMinutes(71)));
        Assert.Equal(2m, line.Quantity);
        Assert.Equal(240m, order.TotalAmount);
        OrderKit.Throws("time_charge_locked", () => order.ChangeLineQuantity(line.Id, 1m, ctx));
        order.AddPayment(new PaymentDraft(PaymentType.Cash, 240m), null, null, ctx);
        OrderKit.Throws("time_charge_running", () => order.Close(ctx));
    }

    [Fact]
    public void Part_payment_with_its_own_receipt_shares_the_amount_over_the_open_lines()
    {
        var ctx = OrderKit.Ctx();
        var order = OrderKit.Open(ctx);
        var a = order.AddLine(OrderKit.Draft("Mantı", 60m, 2), ctx);   // 120
        var b = order.AddLine(OrderKit.Draft("Salata", 30m, 1), ctx);  // 30

        var part = order.AddPartPayment(new PaymentDraft(PaymentType.Cash, 75m), null, null, null, ctx, ownReceipt: true);

        var shares = part.ShareLines;
        Assert.Equal(75m, shares.Sum(s => s.Amount));
        Assert.Equal(60m, shares.Single(s => s.LineId == a.Id).Amount);
        Assert.Equal(1.000m, shares.Single(s => s.LineId == a.Id).Quantity);
        Assert.Same(part, order.PendingPartPayment);
        // A second part waits until the first one has its receipt.
        OrderKit.Throws("order_awaiting_fiscal_receipt",
            () => order.AddPartPayment(new PaymentDraft(PaymentType.Cash, 10m), null, null, null, ctx, ownReceipt: true));

        order.ApplyFiscalStamp(new FiscalStamp("0100", 1, "E1", SaleKey: "K1"), ctx);
        Assert.Null(order.PendingPartPayment);
        Assert.True(order.HasPartReceipts);
        Assert.Null(order.FiscalReceiptNo);
        Assert.Equal(75m, order.RemainderShare().Sum(s => s.Amount));
        Assert.Equal(15m, order.RemainderShare().Single(s => s.LineId == b.Id).Amount);
        Assert.Empty(FiscalShareLine.Parse("{not json"));
        // Lines printed on a part receipt stay as they are; an unsure receipt locks the payments.
        OrderKit.Throws("order_has_part_receipts", () => order.RequireUnlockedOrderEdit());
        order.MarkFiscalRecoveryRequired("Zaman aşımı", null, ctx);
        OrderKit.Throws("fiscal_recovery_required", () => order.AddPayment(new PaymentDraft(PaymentType.Cash, 75m), null, null, ctx));
    }
}

/// <summary>Shared builders for the Core tests.</summary>
internal static class OrderKit
{
    public static readonly DateOnly Day = new(2026, 3, 2);

    public static OpContext Ctx() => OpContext.System(DateTimeOffset.Parse("2026-03-02T12:00:00+03:00"));

    public static Order Open(OpContext ctx, decimal? serviceCharge = null) =>
        Order.Open(new OrderOpenSpec(1, Day, OrderType.DineIn, Guid.NewGuid(), "M1", ServiceChargePercent: serviceCharge), ctx);

    public static OrderLineDraft Draft(string name, decimal price, decimal quantity, int? guest = null) =>
        new(Guid.NewGuid(), name, null, null, price, 10m, quantity, [], null, guest, "MUTFAK");

    public static void Throws(string code, Action act) => Assert.Equal(code, Assert.ThrowsAny<DomainException>(act).Code);
}
