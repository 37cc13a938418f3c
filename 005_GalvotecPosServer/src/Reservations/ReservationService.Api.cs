using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Server.Concurrency;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ReservationStatus = Galvotec.Pos.Core.Floor.ReservationStatus;

namespace Galvotec.Pos.Server.Reservations;

/// <summary>
/// Uçların ve diğer servislerin çağırdığı rezervasyon işlemleri ile parçaların ortak yardımcıları.
/// </summary>
public sealed partial class ReservationService
{
    private const string NoOpenOrderNote = "Masada açık adisyon yok.";
    private const string CancelKitchenNotice = "Rezervasyon iptal edildi — mutfağı uyar";
    private const string NoShowKitchenNotice = "Misafir gelmedi — mutfağı uyar";

    /// <summary>Restoranın yerel saati (<see cref="BusinessClock.Now"/>).</summary>
    public DateTimeOffset Now => clock.Now;

    private ILogger Logger => (ILogger?)logger ?? NullLogger.Instance;

    public static ReservationSettingsDto ToDto(ReservationSettings s) =>
        new(s.DefaultLockLeadMinutes, s.NoShowGraceMinutes, s.DurationMinutes);

    public async Task<ReservationSettingsDto> SaveSettingsAsync(ReservationSettingsRequest r, CancellationToken ct)
    {
        var ctx = await sessions.CreateAsync("reservation.settings", false, ct);
        ctx.Require(Permission.ManageSettings);
        var row = await db.ReservationSettings.FirstOrDefaultAsync(ct);
        // The settings stay a single row: the first save creates it, later saves update it.
        if (row is null)
            db.ReservationSettings.Add(row = new ReservationSettings(r.DefaultLockLeadMinutes, r.NoShowGraceMinutes, r.DurationMinutes));
        else
            row.Update(r.DefaultLockLeadMinutes, r.NoShowGraceMinutes, r.DurationMinutes);
        await db.SaveChangesAsync(ct);
        return ToDto(row);
    }

    public async Task<ReservationDto> CreateAsync(ReservationRequest r, CancellationToken ct)
    {
        var ctx = await sessions.CreateAsync("reservation.create", false, ct);
        ctx.Require(Permission.ManageFloor);
        EnsureFuture(r.ReservedFor, ctx.Now);
        var settings = await GetSettingsAsync(ct);
        await EnsureTableValidAsync(r.TableId, null, r.ReservedFor, settings, ct);
        var e = new Reservation(r.TableId, r.CustomerName, r.Phone, r.PartySize, r.ReservedFor,
            r.LockLeadMinutes ?? settings.DefaultLockLeadMinutes, r.Note, ctx.UserName, ctx.Now);
        db.Reservations.Add(e);
        await db.SaveChangesAsync(ct);
        return await PublishChangedAsync(e, "Created", ctx.Now, settings, ct);
    }

    /// <summary>
    /// Updates the booking; when a pre-order the kitchen already had is reset by the change, the
    /// kitchen gets the old ticket back as postponed (time changed) or cancelled.
    /// </summary>
    public async Task<ReservationDto> UpdateAsync(Guid id, ReservationRequest r, CancellationToken ct)
    {
        var ctx = await sessions.CreateAsync("reservation.update", false, ct);
        ctx.Require(Permission.ManageFloor);
        var (e, _, ticket, resent, whenChanged, _) =
            await DbConcurrency.WithAsync(db, "reservation.update", Logger, () => UpdateAsync(id, r, ctx, ct), ct);
        if (ticket is not null && resent)
            await PreOrderService.ReprintTicketAsync(services?.GetService<IPrintGateway>(), ticket,
                whenChanged ? PreOrderTicketKind.Postponed : PreOrderTicketKind.Cancelled, null, ct, Logger);
        return await PublishChangedAsync(e, "Updated", ctx.Now, await GetSettingsAsync(ct), ct);
    }

    public Task<ReservationDto> NoShowAsync(Guid id, CancellationToken ct) =>
        TransitionCoreAsync(id, "reservation.no-show", "NoShow", (r, now) => r.MarkNoShow(now), ct, NoShowKitchenNotice);

    public Task<ReservationDto> CancelAsync(Guid id, CancellationToken ct) =>
        TransitionCoreAsync(id, "reservation.cancel", "Cancelled", (r, now) => r.Cancel(now), ct, CancelKitchenNotice);

    /// <summary>
    /// Masa → o an masayı kilitleyen rezervasyon (kilit başladı, gelmeme süresi dolmadı).
    /// <paramref name="tableIds"/> null ise tüm masalar.
    /// </summary>
    public async Task<Dictionary<Guid, Reservation>> LockedByTableAsync(
        IReadOnlyCollection<Guid>? tableIds, DateTimeOffset now, CancellationToken ct)
    {
        var grace = (await GetSettingsAsync(ct)).NoShowGraceMinutes;
        var active = await GetActiveByTableAsync(tableIds!, now, ct);
        return active.Where(x => x.Value.IsLockedAt(now, grace)).ToDictionary(x => x.Key, x => x.Value);
    }

    public async Task<Reservation?> LockedForTableAsync(Guid tableId, CancellationToken ct) =>
        (await LockedByTableAsync(new[] { tableId }, Now, ct)).GetValueOrDefault(tableId);

    public async Task<bool> HasPreOrderAsync(Guid reservationId, CancellationToken ct) =>
        (await WithPreOrderAsync(new[] { reservationId }, ct)).Contains(reservationId);

    /// <summary>Verilen rezervasyonlardan satırlı ön siparişi olanlar (tek sorgu).</summary>
    public async Task<HashSet<Guid>> WithPreOrderAsync(IEnumerable<Guid> reservationIds, CancellationToken ct) =>
        (await ChildStatusForRowsAsync(reservationIds.Distinct().ToList(), ct))
            .Where(x => x.Value.HasLines).Select(x => x.Key).ToHashSet();

    public static TableStatusChangedEvent TableEvent(
        Table table, Reservation? locked, int? orderNo, decimal? total, string? waiterName, int? guestCount,
        DateTimeOffset now, int graceMinutes, bool hasPreOrder, bool awaitingFiscalReceipt, TableTimeChargeDto? timeCharge) =>
        new(table.Id, table.AreaId, table.Name, table.Status, table.CurrentOrderId, orderNo, total, now,
            waiterName, table.OccupiedSince, guestCount,
            TableReservation(locked, IsBusy(table.Status, table.CurrentOrderId), graceMinutes, hasPreOrder),
            awaitingFiscalReceipt, timeCharge);

    /// <summary>Salon görünümündeki masaya kilitli rezervasyonu işler.</summary>
    public static TableDto Overlay(TableDto dto, Reservation? locked, int graceMinutes, bool hasPreOrder) =>
        locked is null
            ? dto
            : dto with { Reservation = TableReservation(locked, IsBusy(dto.Status, dto.CurrentOrderId), graceMinutes, hasPreOrder) };

    private static bool IsBusy(TableStatus status, Guid? currentOrderId) =>
        status is TableStatus.Occupied or TableStatus.BillRequested || currentOrderId is not null;

    private static TableReservationDto? TableReservation(Reservation? r, bool busy, int graceMinutes, bool hasPreOrder) =>
        r is null
            ? null
            : new TableReservationDto(r.Id, r.CustomerName, r.ReservedFor, r.PartySize,
                ReservationRules.NoShowAfter(r.ReservedFor, graceMinutes), busy, hasPreOrder);

    private static ReservationDto Map(Reservation r, IReadOnlyDictionary<Guid, string> tableNames,
        ReservationSettings settings, DateTimeOffset now) =>
        new(r.Id, r.TableId, r.TableId is { } tid ? tableNames.GetValueOrDefault(tid) : null, r.CustomerName,
            Reservation.MaskPhone(r.Phone), r.PartySize, r.ReservedFor, r.LockLeadMinutes, r.LockStartsAt,
            ReservationRules.NoShowAfter(r.ReservedFor, settings.NoShowGraceMinutes), r.Note,
            (Galvotec.Pos.Contracts.Floor.ReservationStatus)(int)r.Status,
            (Galvotec.Pos.Contracts.Floor.ReservationPhase)(int)r.PhaseAt(now, settings.NoShowGraceMinutes),
            r.ArrivedAt, r.CreatedAt, r.CreatedBy ?? string.Empty);

    /// <summary>
    /// Ön sipariş özetini kartın alanlarına işler; aktarım yalnız gelmiş misafirde bekler.
    /// </summary>
    private static ReservationDto WithPreOrders(ReservationDto dto, IReadOnlyDictionary<Guid, PreOrderSummary> preOrders) =>
        preOrders.TryGetValue(dto.Id, out var p)
            ? dto with
            {
                HasPreOrder = p.HasLines,
                PreOrderTotal = p.HasLines ? p.Total : null,
                DepositAmount = p.Deposit,
                OrderId = p.TransferredOrderId ?? dto.OrderId,
                PreOrderTransferPending = p.NeedsTransfer && dto.Status == Galvotec.Pos.Contracts.Floor.ReservationStatus.Arrived,
            }
            : dto;

    private static ReservationDto WithPreOrderTransferFailure(ReservationDto dto, string reason, bool askTable) =>
        dto with { PreOrderTransferReason = reason, PreOrderAskTable = askTable };

    /// <summary>Kullanıcıya gösterilecek metin ve hatanın para (kapora/kasa) ile ilgili olup olmadığı.</summary>
    private static (string Message, bool IsFinancialError) DescribePreOrderTransferFailure(DomainException ex) =>
        (ex.Message, ex.Code.StartsWith("deposit_", StringComparison.Ordinal)
                     || ex.Code.StartsWith("cash_", StringComparison.Ordinal)
                     || ex.Code == ErrorCodes.AmountInvalid);

    /// <summary>
    /// One more attempt after a concurrency conflict; a second failure leaves the transfer pending
    /// without recording it.
    /// </summary>
    private async Task<ReservationDto> RetryPreOrderTransferAsync(ReservationDto dto, Guid id, Guid tableId, CancellationToken ct)
    {
        try
        {
            var order = await services!.GetRequiredService<OrderService>()
                .OpenOrderFromReservationAsync(id, tableId, dto.PartySize, ct);
            return dto with { OrderId = order.Id, PreOrderTransferPending = false };
        }
        catch (Exception ex) when (ex is DomainException or DbUpdateConcurrencyException)
        {
            db.ChangeTracker.Clear();
            Logger.LogWarning(ex, "Pre-order transfer of reservation {ReservationId} stays pending after a retry", id);
            return dto;
        }
    }

    private (DateTimeOffset From, DateTimeOffset To) DayBounds(DateOnly day)
    {
        var zone = clock.LocalTimeZone;
        var start = day.ToDateTime(TimeOnly.MinValue);
        var end = day.AddDays(1).ToDateTime(TimeOnly.MinValue);
        return (new DateTimeOffset(start, zone.GetUtcOffset(start)), new DateTimeOffset(end, zone.GetUtcOffset(end)));
    }

    private static void EnsureFuture(DateTimeOffset reservedFor, DateTimeOffset now)
    {
        if (reservedFor < now)
            throw new DomainException(ErrorCodes.ReservationInPast);
    }

    /// <summary>
    /// The callers pass only reservations already inside the booking window, so a booking on the
    /// same table is a clash.
    /// </summary>
    private static bool HasConflict(IEnumerable<Reservation> others, Guid? tableId, DateTimeOffset at) =>
        others.Any(r => r.TableId == tableId);
}
