/*
 * Handles an order's bill request, the choice of delivery customer and address, closing a
 * customer's missed calls, and recovery of a fiscal receipt left open on the device. BillAsync
 * checks payment permission and stops the order's time charges. It then marks the table as asking
 * for the bill and saves. After that it may print the bill, subject to a throttle, and publishes a
 * BillRequested event. ResolveOpenReceiptAsync refuses to act while a closed or cancelled order
 * still needs fiscal recovery. Otherwise it asks the fiscal gateway to close or void the open
 * receipt and records a security event.
 */
using System.Threading.RateLimiting;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Printing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Order = Galvotec.Pos.Core.Orders.Order;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    public async Task<OrderDto> BillAsync(Guid id, bool? print, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(BillTexts.OrderBillOperation, false, ct);
        ctx.Require(Permission.TakePayment);
        var o = await LoadOrderAsync(id, ct, true);
        // Only editable orders can request the bill; anything else raises a DomainException.
        if (!o.IsEditable) throw new DomainException(BillTexts.CommonBillReceived);
        // Charges are stopped before saving and mapping, so both the stored order and the returned
        // DTO carry the final time amounts.
        o.StopAllTimeCharges(ctx);

        Table? table = null;
        if (o.TableId is { } tid)
            table = await db.Tables.FirstOrDefaultAsync(x => x.Id == tid, ct);
        // A missing table id or a table not found leaves nothing to update.
        table?.RequestBill();

        // The order and table changes are saved before any printing or publishing happens.
        await db.SaveChangesAsync(ct);

        var dto = Mapping.ToDto(o);

        // Otomatik adisyon çıktısı: Ofis ayarı varsayılanı + 'print' payı; aynı adisyonun
        // kısa aralıklı art arda "Adisyon" basımı triple-click/çift sekme bayat-UI'ın kasıtlı
        // tekrar basımında 2 kez basmasını hemen durdurur (manuel isteyen 'print=true' her zaman).
        var shouldPrint = print ?? printer.AutoPrintBillOnRequest;
        // With print true the throttle is bypassed; otherwise TryAcquireAuto decides from the
        // order id, the DTO fingerprint and the current time.
        if (shouldPrint && (print == true || billThrottle.TryAcquireAuto(o.Id,
                BillPrintThrottle.Fingerprint(dto), ctx.Now)))
        {
            // A manual print is still recorded in the throttle, so later automatic requests check
            // against it.
            if (print == true)
                billThrottle.Mark(o.Id, ctx.Now, BillPrintThrottle.Fingerprint(dto), auto: true);

            // The pending deposit is looked up against the DTO balance and printed with the bill.
            var deposit = await DepositPendingAsync(o.Id, dto.Balance, ct);
            await TryPrintAsync(() => printer.PrintBillAsync(dto, deposit, ct));
        }

        await PublishOrderChangedAsync(o, OrderEventTypes.BillRequested, ctx, table, null, ct);
        return dto;
    }

    private async Task<(Customer Customer, string Address)> ResolveDeliveryTargetAsync(Guid? customerId,
        string? deliveryAddress, Guid? addressId, CancellationToken ct)
    {
        // Without a customer id the result has a null Customer and the caller's free-text address,
        // so callers must handle null.
        if (customerId is null)
            return (null!, deliveryAddress);

        var customer = await db.Customers.AsNoTracking()
                           .Include(c => c.Addresses)
                           .FirstOrDefaultAsync(c => c.Id == customerId, ct)
                       ?? throw new NotFoundException(BillTexts.CommonCustomer, customerId);

        var address = deliveryAddress;
        // A chosen saved address replaces the free-text address; an unknown address id raises
        // NotFoundException.
        if (addressId is not null)
        {
            var picked = customer.Addresses.FirstOrDefault(x => x.Id == addressId)?.ToSingleLine()
                         ?? throw new NotFoundException(BillTexts.OrderDeliveryAddressNotFound, addressId);
            address = picked;
        }

        return (customer, address);
    }

    /// <summary>
    /// Müşterinin cevapsız çağrılarını çözüldü olarak kapatır.
    /// Mutasyonu asla düşürmez; hata yutulup log'lanır.
    /// </summary>
    private async Task NotifyMissedCallerForCustomerAsync(Guid customerId, DateTimeOffset now,
        Guid? userId, CancellationToken ct)
    {
        try
        {
            await Galvotec.Pos.Server.CallerId.IncomingCallService.ResolveMissedForCustomerAsync(
                db, events, customerId, now, userId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, BillTexts.ReceiptLogServerCallWarning);
        }
    }

    public async Task<OpenReceiptResolutionDto> ResolveOpenReceiptAsync(ResolveOpenReceiptRequest request,
        CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(BillTexts.OrderResolveOpenReceiptOperation, false, ct);
        ctx.Require(Permission.TakePayment);

        // If any closed or cancelled order is flagged for fiscal recovery, the first match's order
        // number is reported and nothing is sent to the device.
        var pendingRecovery = await db.Orders.AsNoTracking()
            .Where(o => o.FiscalRecoveryRequired && (o.Status == OrderStatus.Closed || o.Status == OrderStatus.Cancelled))
            .Select(o => (int?)o.OrderNo)
            .FirstOrDefaultAsync(ct);
        if (pendingRecovery is not null)
            throw new DomainException(
                BillTexts.OrderOpenFiscalReceiptUnresolved,
                string.Format(BillTexts.OrderRecoverableOrderExists, pendingRecovery));

        // Any action other than Void is treated as Close.
        var action = request.Action == OpenReceiptAction.Void
            ? OpenReceiptAction.Void
            : OpenReceiptAction.Close;
        // The device call uses CancellationToken.None, so the request token cannot stop it; true
        // means close.
        var resolution = await fiscalGateway.ResolveOpenReceiptAsync(
            action != OpenReceiptAction.Void, request.Note.Trim(), CancellationToken.None);
        // If no receipt was open, the result reports false and no security event is written.
        if (!resolution.WasOpen)
            return new OpenReceiptResolutionDto(false, BillTexts.OrderOpenFiscalReceiptNotFound, null);

        if (!resolution.Success)
            throw new DomainException(BillTexts.OrderOpenReceiptResolveFailed, resolution.Error ?? BillTexts.OrderFiscalProviderUnknown);
        db.AddSecurityEvent(
            action == OpenReceiptAction.Void
                ? SecurityEventKinds.OpenFiscalReceiptVoided
                : SecurityEventKinds.OpenFiscalReceiptClosed,
            "Açık fiş kurtarması",
            fiscalGateway.DeviceId,
            new { Note = request.Note, ReceiptNo = resolution.ReceiptNo, UserId = ctx.Approver?.UserId });
        await db.SaveChangesAsync();
        return new OpenReceiptResolutionDto(
            true,
            resolution.Message ?? (action == OpenReceiptAction.Void
                ? BillTexts.OrderOpenReceiptVoidedPrefix + resolution.ReceiptNo + BillTexts.OrderOpenReceiptVoidedSuffix
                : BillTexts.OrderOpenReceiptClosed),
            resolution.ReceiptNo);
    }
}
