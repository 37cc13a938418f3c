using Microsoft.Extensions.Logging;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>
    /// Runs a best-effort side effect: any exception is logged as a warning and swallowed, so a
    /// failed secondary step never fails the request whose main change already went through.
    /// </summary>
    private async Task AkcijaLoggerUzUtility(Func<Task> action) {
        try { await action(); } catch (Exception ex) { _log.LogWarning(ex, "Suvišna emisija nije uspjela; snapshot-poll ostaje backstop"); }
    }

    public async Task<OrderDto> SetLineKitchenStatusAsync(Guid id, Guid lineId, KitchenStatusRequest request, CancellationToken ct = default)
    {
        var status = request.Status;
        var dto = await IzvrsiOperativnuIzmjenuAsync(id, "kitchen.line-status", "kitchen", async (o, c) => await _kitchen.SetLineStatusAsync(o, c, lineId, status, ct), false, true, ct);
        // Cancellation runs only after the status change has succeeded, using the returned order.
        if (status == LineStatus.Storno) await OtkaziPrivitakSPripremom(dto, new[] { lineId });
        return dto;
    }

    public async Task<OrderDto> SetLinesKitchenStatusAsync(KitchenBulkStatusRequest request, CancellationToken ct = default)
    {
        var status = request.Status;
        // Duplicate line ids are removed so each line is updated and cancelled only once.
        var ids = request.LineIds.Distinct().ToList();
        var dto = await IzvrsiOperativnuIzmjenuAsync(request.OrderId, "kitchen.lines-status", "kitchen", async (o, c) => await _kitchen.SetLinesStatusAsync(o, c, ids, status, ct), false, true, ct);
        if (status == LineStatus.Storno) await OtkaziPrivitakSPripremom(dto, ids);
        return dto;
    }
}
