/*
 * Handles table requests raised from QR menus: it lists recent ones, lets staff accept, reject or
 * mark them seen, and reads and saves request settings. Each change method builds an operation
 * context, checks a permission, takes a lock keyed by the request id, reloads the row and checks
 * it is still open. It then applies the change and ends in ProjectAsync, which broadcasts the new
 * state, nudges the outbox and returns the DTO. Settings reads merge the stored record with live
 * relay state, and saving settings calls Changed on the menu signal.
 */
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.QrMenu;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Services;
using Galvotec.Pos.Server.Security;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.QrMenu;

/// <summary>
/// QR masa talepleri: masadaki QR menüden gelen garson çağırma, hesap isteme ve sipariş önerileri.
/// Listeleme, kabul, ret, okundu işaretleme ve talep ayarları; her değişiklik SignalR
/// `TableRequestChanged` ile yayınlanır.
/// </summary>
public sealed class QrRequestService
{
    private readonly PosDbContext _db;
    private readonly OpContextFactory _ops;
    private readonly OrderService _orders;
    private readonly QrRequestOutbox _outbox;
    private readonly QrMenuSignal _signal;
    private readonly QrRequestRelayState _relay;
    private readonly IHubContext<PosHub, IPosHubClient> _hub;
    private readonly TimeProvider _time;

    public QrRequestService(
        PosDbContext db, OpContextFactory ops, OrderService orders,
        QrRequestOutbox outbox, QrMenuSignal signal, QrRequestRelayState relay,
        IHubContext<PosHub, IPosHubClient> hub, TimeProvider time)
    {
        _db = db; _ops = ops; _orders = orders; _outbox = outbox; _signal = signal;
        _relay = relay; _hub = hub; _time = time;
    }

    /// <summary>Açık talepler ile son 2 saatteki yanıtlanmış talepler; en yeni 200 kayıt.</summary>
    public async Task<IReadOnlyList<QrTableRequestDto>> ListAsync(CancellationToken ct)
    {
        // New and Delivered rows are listed at any age; other statuses only if received within two
        // hours. At 14:00 UTC a rejected request from 12:30 is listed but one from 11:30 is not,
        // and the 200 cap keeps the newest first.
        var since = _time.GetUtcNow().AddHours(-2);
        var rows = await _db.QrTableRequests.AsNoTracking()
            .Where(r => r.Status == QrRequestStatus.New || r.Status == QrRequestStatus.Delivered || r.ReceivedAt >= since)
            .OrderByDescending(r => r.ReceivedAt)
            .Take(200)
            .ToListAsync(ct);
        // The query has already run, so the mapping to DTOs happens in memory.
        return rows.Select(QrRequestMapping.ToDto).ToList();
    }

    /// <summary>Açık talebi kabul eder; istenirse siparişi mutfağa gönderir.</summary>
    public async Task<QrTableRequestDto> AcceptAsync(Guid id, QrRequestAcceptRequest request, CancellationToken ct)
    {
        var ctx = await _ops.CreateAsync(OperationCodes.QrRequestAccept, ct: ct);
        // The permission check runs before the lock is requested.
        ctx.Require(Permission.OrderCreate);
        // The lock is held until the method returns, including the broadcast. A second caller
        // acting on the same request waits, then sees the reloaded status and fails EnsureOpen.
        using var _ = await QrRequestLocks.AcquireAsync(id, ct);
        var r = await LoadAsync(id, ct);
        EnsureOpen(r);
        // This method does not call SaveChangesAsync itself; the mapping call receives the context
        // and order service and handles the acceptance and optional kitchen send.
        await QrRequestMapping.AcceptAsync(_db, _orders, r, ctx, request.SendToKitchen, ct);
        return await ProjectAsync(r, ct);
    }

    /// <summary>Reddet — açıksa. Neden opsiyonel.</summary>
    public async Task<QrTableRequestDto> RejectAsync(Guid id, QrRequestRejectRequest request, CancellationToken ct)
    {
        var ctx = await _ops.CreateAsync(OperationCodes.QrRequestReject, ct: ct);
        ctx.Require(Permission.OrderCreate);
        using var _ = await QrRequestLocks.AcquireAsync(id, ct);
        var r = await LoadAsync(id, ct);
        EnsureOpen(r);
        // The reason is passed through as given, and the user and time come from the operation
        // context.
        r.Reject(request.Reason, ctx.UserId, ctx.UserName, ctx.Now);
        await _db.SaveChangesAsync(ct);
        return await ProjectAsync(r, ct);
    }

    /// <summary>Okundu işaretle — yalnız açık talepler; sipariş önerileri işaretlenemez.</summary>
    public async Task<QrTableRequestDto> SeenAsync(Guid id, CancellationToken ct)
    {
        var ctx = await _ops.CreateAsync(OperationCodes.QrRequestSeen, ct: ct);
        ctx.Require(Permission.OrderCreate);
        using var _ = await QrRequestLocks.AcquireAsync(id, ct);
        var r = await LoadAsync(id, ct);
        EnsureOpen(r);
        // Order suggestions must be accepted or rejected; only the other kinds can be marked seen.
        if (r.Kind == QrRequestKind.Order)
            throw new RequestValidationException(new Dictionary<string, string[]>
            {
                ["id"] = ["Sipariş önerisi incelenmeden okundu işaretlenemez; kabul edin veya reddedin."],
            });
        r.MarkSeen(ctx.UserId, ctx.UserName, ctx.Now);
        await _db.SaveChangesAsync(ct);
        return await ProjectAsync(r, ct);
    }

    /// <summary>QR talep ayarlarını ve aktarım durumunu okur.</summary>
    public async Task<QrRequestSettingsDto> GetSettingsAsync(CancellationToken ct)
    {
        var s = await QrMenuMetaStore.GetRequestSettingsAsync(_db, ct);
        return ToDto(s);
    }

    /// <summary>Ayarları kaydet — `OpenFrom`/`OpenTo` ikisi dolu ya da ikisi de boş olmalı.</summary>
    public async Task<QrRequestSettingsDto> UpdateSettingsAsync(QrRequestSettingsRequest r, CancellationToken ct)
    {
        var ctx = await _ops.CreateAsync(OperationCodes.QrRequestSettingsUpdate, ct: ct);
        ctx.Require(Permission.ManageSettings);
        var from = QrRequestSettingsRecord.Parse(r.OpenFrom);
        var to = QrRequestSettingsRecord.Parse(r.OpenTo);
        // Both times must be filled or both empty. A filled OpenFrom with an empty OpenTo fails
        // here, keyed on openFrom, and nothing is saved.
        if (from.HasValue != to.HasValue)
            throw new RequestValidationException(new Dictionary<string, string[]>
            {
                ["openFrom"] = ["Açılış-kapanış saatleri ikisi birlikte varsa girilmelidir (biri boşken diğeri dolu olmaz)."],
            });
        var next = new QrRequestSettingsRecord
        {
            WaiterCall = r.WaiterCall,
            Bill = r.Bill,
            Ordering = r.Ordering,
            OrderApprovalRequired = r.OrderApprovalRequired,
            OpenFromMinutes = from,
            OpenToMinutes = to,
        };
        await QrMenuMetaStore.SaveRequestSettingsAsync(_db, next, ctx.Now, ctx.UserName, ct);
        // The signal fires only after the settings are persisted.
        _signal.Changed();
        // The DTO is built from the new record rather than reread, while its relay fields reflect
        // the current relay state.
        return ToDto(next);
    }

    /// <summary>
    /// The relay fields are not part of the stored settings; they are read from in-memory relay
    /// state on each call.
    /// </summary>
    private QrRequestSettingsDto ToDto(QrRequestSettingsRecord r) => new()
    {
        WaiterCall = r.WaiterCall,
        Bill = r.Bill,
        Ordering = r.Ordering,
        OrderApprovalRequired = r.OrderApprovalRequired,
        OpenFrom = QrRequestSettingsRecord.Format(r.OpenFromMinutes),
        OpenTo = QrRequestSettingsRecord.Format(r.OpenToMinutes),
        RelayActive = _relay.Active,
        LastPollAt = _relay.LastPollAt,
        LastError = _relay.LastError,
    };

    private async Task<QrTableRequest> LoadAsync(Guid id, CancellationToken ct)
    {
        var r = await _db.QrTableRequests.FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotFoundException("Qr.Request", id);
        // The reload discards any values already tracked by this context. As a result, the open
        // check made after taking the lock sees what other requests have committed.
        await _db.Entry(r).ReloadAsync(ct);
        return r;
    }

    /// <summary>
    /// Throws a validation error keyed on id when the request has already been answered. Being
    /// internal static, it can be used without an instance.
    /// </summary>
    internal static void EnsureOpen(QrTableRequest r)
    {
        if (!r.IsOpen)
            throw new RequestValidationException(new Dictionary<string, string[]>
            {
                ["id"] = ["Bu masa isteği zaten yanıtlanmış; listeyi yenileyin."],
            });
    }

    /// <summary>SignalR yayını + giden kuyruğunu tetikle, sonra DTO'ya çevir.</summary>
    private async Task<QrTableRequestDto> ProjectAsync(QrTableRequest r, CancellationToken ct)
    {
        // The count is taken after the change, so the event carries the table's open total
        // including this outcome.
        var open = await QrRequestMapping.OpenCountAsync(_db, r.TableId, ct);
        // A failed broadcast is swallowed, so the change made earlier is not undone and the caller
        // still gets the DTO.
        try { await _hub.Clients.All.TableRequestChanged(QrRequestMapping.Event(r, open, _time.GetUtcNow())); }
        catch (Exception) { /* yayın hatası işlemi bozmaz */ }
        // The outbox is nudged whether or not the broadcast succeeded.
        _outbox.FlushSoon();
        return QrRequestMapping.ToDto(r);
    }
}
