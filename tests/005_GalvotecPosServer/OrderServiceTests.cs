using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Seed;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TimeChargeState = Galvotec.Pos.Contracts.Orders.TimeChargeState;

namespace Galvotec.Tests.Server;

/// <summary>Order commands, called through DI scopes as a signed-in user on a till with no cash shift open.</summary>
[Collection(nameof(Galvotec.Pos.Data.Security.FieldEncryption))]
public sealed class OrderServiceTests(SqliteStartTests.Server server) : IClassFixture<SqliteStartTests.Server>
{
    [Fact]
    public async Task A_draft_line_is_voided_without_a_shift_but_a_sent_line_needs_one()
    {
        var userId = await server.UserWithRoleAsync(Permission.OrderCreate, Permission.OrderVoid, Permission.RefundPayment);
        Guid draft = default, sent = default;
        var orderId = await SaveOrderAsync(userId, (order, ctx) =>
        {
            sent = order.AddLine(Draft(), ctx).Id;
            order.SendToKitchen(ctx);
            draft = order.AddLine(Draft(), ctx).Id;
        });
        using var scope = server.SignIn(userId);
        var orders = scope.ServiceProvider.GetRequiredService<OrderService>();

        var dto = await orders.VoidLineAsync(orderId, draft, new VoidLineRequest { Reason = "Wrong item" }, CancellationToken.None);
        Assert.Equal(LineStatus.Voided, dto.Lines.Single(l => l.Id == draft).Status);
        var refused = await Assert.ThrowsAsync<DomainException>(() =>
            orders.VoidLineAsync(orderId, sent, new VoidLineRequest { Reason = "Wrong item" }, CancellationToken.None));
        Assert.Equal(ErrorCodes.CashSessionRequired, refused.Code);
    }

    [Fact]
    public async Task Resume_with_no_line_id_resumes_the_paused_charge_and_not_an_earlier_stopped_one()
    {
        var userId = await server.UserWithRoleAsync(Permission.OrderCreate, Permission.OrderVoid, Permission.RefundPayment);
        Guid orderId, stopped = default, paused = default;
        // The stand-in loads lines in id order: keep an order that lists the stopped charge first,
        // as SQL Server's id order (by creation) always does.
        do
        {
            orderId = await SaveOrderAsync(userId, (order, ctx) =>
            {
                var first = order.StartTimeCharge(Draft(), new TimeChargeRule(60, 0, 1), ctx);
                order.StopTimeCharge(first, ctx);
                var second = order.StartTimeCharge(Draft(), new TimeChargeRule(60, 0, 1), ctx);
                order.PauseTimeCharge(second, ctx);
                (stopped, paused) = (first.Id, second.Id);
            });
        } while (stopped.CompareTo(paused) > 0);
        using var scope = server.SignIn(userId);

        var dto = await scope.ServiceProvider.GetRequiredService<OrderService>()
            .TimeChargeAsync(orderId, new TimeChargeRequest { Action = TimeChargeAction.Resume }, CancellationToken.None);
        Assert.Equal(TimeChargeState.Running, dto.Lines.Single(l => l.Id == paused).TimeCharge!.State);
        Assert.Equal(TimeChargeState.Stopped, dto.Lines.Single(l => l.Id == stopped).TimeCharge!.State);
    }

    [Fact]
    public async Task Voiding_an_on_account_payment_takes_the_charge_off_the_customer()
    {
        var userId = await server.UserWithRoleAsync(Permission.OrderCreate, Permission.OrderVoid, Permission.RefundPayment);
        var customer = new Customer("Account test", null, DateTimeOffset.UtcNow);
        customer.Update("Account test", null, null, null, true, null, true);
        customer.ChargeAccount(10m);
        Guid paymentId = default;
        var orderId = await SaveOrderAsync(userId, (order, ctx) =>
        {
            order.AddLine(Draft(), ctx);
            paymentId = order.AddPayment(new PaymentDraft(PaymentType.OnAccount, 10m, CustomerId: customer.Id), null, null, ctx).Id;
        }, customer);
        // The void needs a manager's approval, given by PIN on a registered till.
        await server.SignInAsync(server.CreateClient(), DbSeeder.AdminRoleName, DbSeeder.DemoPins.Admin);
        Guid till;
        using (var devices = server.Services.CreateScope())
            till = devices.ServiceProvider.GetRequiredService<PosDbContext>().Devices.First().Id;
        using var scope = server.SignIn(userId, till);
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext!.Request.Headers[PosApi.ApprovalPinHeader] = DbSeeder.DemoPins.Admin;

        await scope.ServiceProvider.GetRequiredService<OrderService>()
            .VoidPaymentAsync(orderId, paymentId, new VoidPaymentRequest { Reason = "Wrong tender" }, CancellationToken.None);
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        Assert.Equal(0m, (await db.Customers.AsNoTracking().SingleAsync(c => c.Id == customer.Id)).AccountBalance);
    }

    private static OrderLineDraft Draft() => new(Guid.NewGuid(), "Tea", null, null, 10m, 10m, 1m, [], null, null, "Bar");

    /// <summary>Opens a takeaway order as the core does, shapes it, and saves it from a scope of its own.</summary>
    private async Task<Guid> SaveOrderAsync(Guid userId, Action<Order, OpContext> shape, Customer? customer = null)
    {
        using var scope = server.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        Assert.False(await db.CashRegisterSessions.AnyAsync(s => s.Status == CashSessionStatus.Open));
        var ctx = new OpContext(userId, "Order test", [Permission.OrderCreate, Permission.TakePayment], DateTimeOffset.UtcNow);
        var day = await scope.ServiceProvider.GetRequiredService<BusinessClock>().GetBusinessDateAsync(db, CancellationToken.None);
        var order = Order.Open(new OrderOpenSpec(Random.Shared.Next(1000, 100000), day, OrderType.TakeAway), ctx);
        shape(order, ctx);
        db.Orders.Add(order);
        if (customer is not null) db.Customers.Add(customer);
        await db.SaveChangesAsync();
        return order.Id;
    }
}
