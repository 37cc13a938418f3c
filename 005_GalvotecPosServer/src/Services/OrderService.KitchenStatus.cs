/*
 * Applies a kitchen status to one or several order lines through MutateAsync, then publishes a
 * kitchen-ready notice for those lines only when the new status is Ready.
 */
using Microsoft.Extensions.Logging;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>
    /// Logs any exception from the action as a warning and swallows it, so the caller carries on.
    /// </summary>
    private async Task TryPrintAsync(Func<Task> action) {
        try { await action(); } catch (Exception ex) { logger.LogWarning(ex, "Suvišna emisija nije uspjela; snapshot-poll ostaje backstop"); }
    }

    public async Task<OrderDto> SetLineKitchenStatusAsync(Guid id, Guid lineId, KitchenStatusRequest request, CancellationToken ct = default)
    {
        var status = request.Status;
        var dto = await MutateAsync(id, "kitchen.line-status", "kitchen", (o, c) => { o.SetLineKitchenStatus(lineId, status, c); return NoKitchenTicket; }, false, true, ct);
        // Publishing waits for the mutation, so a mutation that throws publishes nothing.
        if (status == LineStatus.Ready) await PublishKitchenReadyAsync(dto, new[] { lineId });
        return dto;
    }

    public async Task<OrderDto> SetLinesKitchenStatusAsync(KitchenBulkStatusRequest request, CancellationToken ct = default)
    {
        var status = request.Status;
        // Duplicate ids are dropped, so [A, A, B] becomes [A, B] and each line is set and
        // announced once.
        var ids = request.LineIds.Distinct().ToList();
        var dto = await MutateAsync(request.OrderId, "kitchen.lines-status", "kitchen", (o, c) =>
        {
            foreach (var lineId in ids) o.SetLineKitchenStatus(lineId, status, c);
            return NoKitchenTicket;
        }, false, true, ct);
        if (status == LineStatus.Ready) await PublishKitchenReadyAsync(dto, ids);
        return dto;
    }
}
