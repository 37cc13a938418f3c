/*
 * Builds the per-request OpContext for operation endpoints, taking identity from the user's
 * claims, permissions and limits from the server-side session cache, approval-required permissions
 * from restaurant settings, and an optional approver from a request header. CreateAsync also fills
 * the shared AuditContext as a side effect. When asked, it totals today's complimentary amounts
 * for the approver or caller.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Auditing;
using Galvotec.Pos.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Security;

/// <summary>
/// Her operasyon endpoint'i bu fabrika ile bir <see cref="OpContext"/>
/// türetir. Oturum claim'leri, sunucu izin önbelleği, onay tokeni ve restoran ayarı yalnız
/// buradan okunur; istek gövdesinden gelen temsilci/onaycı/izin hiçbir zaman güvenilmez.
/// </summary>
public sealed class OpContextFactory
{
    private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor;
    private readonly PosDbContext db;
    private readonly SessionCache sessions;
    private readonly SettingsCache settings;
    private readonly ApprovalService approvals;
    private readonly AuditContext audit;
    private readonly BusinessClock clock;

    public OpContextFactory(
        Microsoft.AspNetCore.Http.IHttpContextAccessor http,
        PosDbContext db,
        SessionCache sessions,
        SettingsCache settings,
        ApprovalService approvals,
        AuditContext audit,
        BusinessClock clock)
    {
        httpContextAccessor = http;
        this.db = db;
        this.sessions = sessions;
        this.settings = settings;
        this.approvals = approvals;
        this.audit = audit;
        this.clock = clock;
    }

    public async Task<OpContext> CreateAsync(
        string operation,
        bool includeCompUsage = false,
        CancellationToken ct = default)
    {
        var http = httpContextAccessor.HttpContext
            ?? throw new InvalidOperationException("HTTP bağlamı yok.");
        var userId = http.User.GetUserId();
        var deviceId = http.User.GetDeviceId();
        // A missing session is reported as RoleForbidden, not as an authentication error; the
        // device-session flag from the claims is passed to the lookup.
        var session = await sessions.GetAsync(db, userId, deviceId, ct, http.User.IsDeviceSession())
            ?? throw new DomainException(DomainCodes.RoleForbidden);
        var restaurant = await settings.GetAsync(db, ct);

        Approver? approver = null;
        // The approval token is read only from this header; an empty or whitespace value means no
        // approver, otherwise the trimmed token is verified against this request's device.
        var onayciToken = http.Request.Headers[PosApi.ApprovalPinHeader].ToString();
        if (!string.IsNullOrWhiteSpace(onayciToken))
            approver = await approvals.VerifyAsync(onayciToken.Trim(), deviceId, ct);

        // Audit fields are set on every call that gets this far, before the optional comp query,
        // so later use of the audit context in the request sees them.
        audit.UserId = userId;
        audit.UserName = session.UserName;
        audit.DeviceId = deviceId;
        audit.ApprovedByUserId = approver?.UserId;
        audit.Operation = operation;

        decimal compUsage = 0;
        if (includeCompUsage)
        {
            var today = await clock.GetBusinessDateAsync(db, ct);
            // Comps are counted against the verified approver when present, otherwise against the
            // caller.
            var compUserId = approver?.UserId ?? userId;
            // Sums gross amounts of non-voided complimentary lines whose order is on the current
            // business date; no matching lines gives 0.
            compUsage = await db.OrderLines.AsNoTracking()
                .Join(db.Orders.AsNoTracking(), l => l.OrderId, o => o.Id,
                    (l, o) => new { l, o })
                .Where(x => x.o.BusinessDate == today
                    && x.l.IsComplimentary
                    && x.l.CompByUserId == compUserId
                    && x.l.Status != LineStatus.Voided)
                .SumAsync(x => x.l.GrossAmount, ct);
        }

        return new OpContext(
            userId,
            session.UserName,
            session.Permissions,
            clock.Now,
            deviceId,
            approver,
            restaurant.ApprovalRequiredPermissions,
            session.Limits,
            compUsage);
    }

    /// <summary>
    /// Changes only the audited operation name; OpContext holds no operation, so it is unaffected.
    /// </summary>
    public void SetOperation(string operation) => audit.Operation = operation;
}
