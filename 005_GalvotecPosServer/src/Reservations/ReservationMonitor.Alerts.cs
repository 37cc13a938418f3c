using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Concurrency;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reservations;

public sealed partial class ReservationMonitor
{
    /// <summary>
    /// Kilit ya da gelmeme bildirimini bir kez yazar ve yayınlar. Damga kaydedilemezse (başka bir akış
    /// rezervasyonu değiştirdi) bildirim gönderilmez; sonraki tur yeniden bakar.
    /// </summary>
    private async Task<int> FireAsync(PosDbContext db, Reservation r, DateTimeOffset now, ReservationSettings settings,
        bool noShow, CancellationToken ct)
    {
        if (noShow) r.MarkNoShowNotified(now);
        else r.MarkLockNotified(now);
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException ex)
        {
            await DbConcurrency.ReloadEntriesAsync(ex, ct);
            return 0;
        }

        var table = await db.Tables.AsNoTracking().FirstOrDefaultAsync(t => t.Id == r.TableId, ct);
        // A table with an open bill or a guest on it cannot simply be handed to the booking.
        var occupied = table is not null
            && (table.CurrentOrderId is not null || table.Status is TableStatus.Occupied or TableStatus.BillRequested);
        var message = noShow
            ? $"{table?.Name} · {r.CustomerName}: misafir {settings.NoShowGraceMinutes} dk içinde gelmedi."
            : $"{table?.Name} · {r.CustomerName}: {r.ReservedFor.ToLocalTime():HH:mm} rezervasyonu için masa ayrıldı"
              + (occupied ? " — masa şu an dolu." : ".");
        await _events.ReservationAlert(new ReservationAlertEvent(r.Id, r.TableId, table?.Name, r.CustomerName,
            r.PartySize, r.ReservedFor, noShow ? "NoShow" : "Lock", occupied, message, now));
        await _events.ReservationChanged(new ReservationChangedEvent(r.Id, r.TableId, noShow ? "NoShowDue" : "Locked",
            r.ReservedFor, now));
        return 1;
    }
}
