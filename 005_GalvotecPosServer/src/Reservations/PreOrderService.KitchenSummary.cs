/*
 * Sends a reservation's pre-order to the kitchen once its preparation time has come, and builds
 * reservation statistics for a local date range. TrySendKitchenAsync checks PreOrderRules, marks
 * the pre-order sent and saves that mark before it prints or publishes anything, so a lost
 * concurrency race ends the call quietly. GetSummaryAsync loads reservations in the range and
 * their pre-orders with lines, then aggregates status counts, a no-show rate and pre-order and
 * deposit totals.
 */
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Concurrency;
using Galvotec.Pos.Server.Realtime;
using Microsoft.Extensions.Logging;
using ReservationStatus = Galvotec.Pos.Core.Floor.ReservationStatus;

namespace Galvotec.Pos.Server.Reservations;

public sealed partial class PreOrderService
{
    /// <summary>
    /// Hazırlık zamanı geldiyse ön siparişi mutfağa gönderir. Zamanı gelmemiş, zaten
    /// gitmiş ya da aktarılmışsa hiçbir şey yapmadan false döner.
    /// </summary>
    public static async Task<bool> TrySendKitchenAsync(
        PosDbContext db,
        PosEventPublisher events,
        IPrintGateway? printer,
        ILogger? logger,
        Reservation r,
        ReservationPreOrder p,
        ReservationSettings settings,
        DateTimeOffset now,
        CancellationToken ct = default)
    {
        if (!PreOrderRules.ShouldSendKitchen(r.Status, r.ReservedFor, p.KitchenLeadMinutes, settings.NoShowGraceMinutes, p.Lines.Count > 0, p.KitchenTicketSentAt, p.TransferredAt, now))
            return false;
        // The kind is read before the pre-order is marked sent, so the ticket and log reflect its
        // state before this send.
        var kind = p.KitchenTicketRevised ? PreOrderTicketKind.Revised : PreOrderTicketKind.Order;
        p.MarkKitchenSent(now);
        try
        {
            // The saved mark is what counts as the send; if another flow changed the row first,
            // the catch reloads the entries and returns false without printing.
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException ex)
        {
            // Başka yol (ödeme düşürme/ödeme) satırı ilerletti — yarışı kaybetti, bir
            // sonraki tetiklemede doğru kolden devam edilecek.
            await DbConcurrency.ReloadEntriesAsync(ex, ct);
            logger?.LogInformation("Ön sipariş {Id}: mutfak gönderimi başka bir akış tarafından işlendi", r.Id);
            return false;
        }
        var table = r.TableId is { } tid
            ? await db.Tables.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tid, ct)
            : null;
        if (printer is not null)
        {
            // A print failure is only logged: the mark stays saved, the event is still published
            // and true is returned, while cancellation propagates.
            try
            {
                await printer.PrintPreOrderTicketAsync(
                    Ticket(p, r, table?.Name, prep: false) with { Kind = kind, Notice = kind == PreOrderTicketKind.Revised ? PosText.PreOrderRevisedNote : null }, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger?.LogWarning(ex, "Ön sipariş {Id}: mutfak fişi basılamadı", r.Id);
            }
        }
        await events.ReservationChanged(new ReservationChangedEvent(r.Id, r.TableId, "Updated", r.ReservedFor, now));
        logger?.LogInformation("Ön sipariş mutfağa gitti: {Customer}, {ReservedFor}{Rev}",
            r.CustomerName, r.ReservedFor.ToLocalTime().ToString("HH:mm"), kind == PreOrderTicketKind.Revised ? " (revizyon)" : string.Empty);
        return true;
    }

    /// <summary>
    /// Verilen gün aralığındaki rezervasyonların durum dağılımı, gelmeme oranı ve
    /// ön sipariş/kapora özetleri.
    /// </summary>
    public async Task<ReservationSummaryDto> GetSummaryAsync(DateOnly from, DateOnly to, TimeProvider time, CancellationToken ct = default)
    {
        // A reversed range is swapped rather than rejected.
        if (to < from) (from, to) = (to, from);
        var zone = time.LocalTimeZone;
        var start = from.ToDateTime(TimeOnly.MinValue);
        // The upper bound is the exclusive local midnight after to, so from equal to to covers
        // that whole local day.
        var end = to.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // Each bound takes the zone's offset at its own instant, so a daylight-saving change
        // inside the range only affects the bound after it.
        var lo = new DateTimeOffset(start, zone.GetUtcOffset(start));
        var hi = new DateTimeOffset(end, zone.GetUtcOffset(end));

        var rows = await _db.Reservations.AsNoTracking()
            .Where(r => r.ReservedFor >= lo && r.ReservedFor < hi)
            .Select(r => new { r.Id, r.Status })
            .ToListAsync(ct);
        var ids = rows.Select(r => r.Id).ToList();
        var preOrders = await _db.ReservationPreOrders.AsNoTracking()
            .Include(p => p.Lines)
            .Where(p => ids.Contains(p.ReservationId))
            .ToListAsync(ct);

        var seated = rows.Count(r => r.Status == ReservationStatus.Arrived);
        var noShow = rows.Count(r => r.Status == ReservationStatus.NoShow);
        // Cancelled and still-booked reservations are left out: 3 arrived and 1 no-show give 1 / 4
        // = 0.25, and with neither the rate is 0 instead of dividing by zero.
        var noShowRate = seated + noShow == 0 ? 0m : Math.Round((decimal)noShow / (seated + noShow), 4);

        // Pre-orders count only with lines, the estimated total sums only transferred ones, and
        // deposits are net of refunds with a null refund as 0, so 100 paid and 40 refunded adds
        // 60.
        return new ReservationSummaryDto(
            from,
            to,
            rows.Count,
            seated,
            noShow,
            rows.Count(r => r.Status == ReservationStatus.Cancelled),
            rows.Count(r => r.Status == ReservationStatus.Booked),
            noShowRate,
            preOrders.Count(p => p.Lines.Count > 0),
            preOrders.Where(p => p.IsTransferred).Sum(p => p.EstimatedTotal),
            preOrders.Sum(p => p.DepositAmount - (p.DepositRefundedAmount ?? 0m)));
    }
}
