/*
 * Resets a locked device's PIN through one of two routes: a cloud one-time code (started, then
 * either verified or polled for approval) or a stored administrator recovery code. Each route ends
 * by issuing a short-lived ticket from PinRecoveryTickets, and CompleteAsync consumes that ticket
 * to set a new PIN for an active user with ManageUsers and then invalidate all sessions. Every
 * device-facing method first authenticates the device and checks the per-IP throttle through
 * Device. All reads and writes of the shared recovery-code state go through AdminRecoveryCodeStore
 * while holding its Gate semaphore, so failure counting and code rotation do not interleave.
 */
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Auditing;
using Galvotec.Pos.Licensing.Protocol;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Security;

/// <summary>
/// PIN kurtarma akışının uygulama servisi.
/// Kilitlenen kasanın PIN'ini bulut OTP onayıyla veya yöneticinin kurtarma koduyla yeniler;
/// kurtarmada tüm oturumlar kapatılır.
/// </summary>
public sealed class PinRecoveryService(PosDbContext db, AuditContext audit, IpThrottle ipThrottle,
    SessionCache sessions, PinRecoveryTickets tickets,
    IPinRecoveryCloud cloud, AuthService auth, TimeProvider time,
    Microsoft.AspNetCore.Http.IHttpContextAccessor http,
    ILogger<PinRecoveryService> log)
{
    /// <summary>Kurtarma kodunu KULLANILAMAZ yapan durumlarda destek hattı.</summary>
    public const string SupportContact = "destek@support.example";

    /// <summary>
    /// All timestamps in this class come from the injected TimeProvider in UTC, so lockouts, ticket
    /// expiry and audit times share one clock.
    /// </summary>
    private DateTimeOffset Now => time.GetUtcNow();

    /// <summary>
    /// Kurtarma seçeneklerini sır göndermeden anlatır:
    /// bulut bu yazarkasa ayarlarıyla kullanılabilir mi, kayıtlı kod var mı ve destek izi.
    /// </summary>
    public async Task<PinRecoveryOptionsDto> OptionsAsync(PinRecoveryDeviceRequest r, CancellationToken ct)
    {
        // The device is loaded only to authenticate the caller and apply the IP throttle; the
        // entity itself is not used here.
        await Device(r, ct);

        // Only whether a hash exists is sent to the client; the hash itself never leaves the
        // server.
        var state = await AdminRecoveryCodeStore.LoadAsync(db, ct);
        var cloudReady = CloudReady();

        // Bulut da kayıtlı kod da yoksa yalnız destek kodu döner.
        var supportCode = cloudReady || state.Hash is not null ? null : Tr.Auth.RecoverySupportCodeMissing;

        return new PinRecoveryOptionsDto(cloudReady, state.Hash is not null, Tr.Auth.RecoverySupportPhone, supportCode);
    }

    /// <summary>Galvotec Bulut OTP kurtarmasını başlatır.</summary>
    public async Task<CloudPinRecoveryStartedDto> StartCloudAsync(PinRecoveryDeviceRequest r, CancellationToken ct)
    {
        // The device is loaded with tracking so that changes to it are saved by the later
        // SaveChangesAsync calls in this flow.
        var device = await Device(r, ct, tracking: true);
        // The audit context is filled before any check that can throw, so rejected attempts are
        // attributed to this device and operation.
        Audit(device, Tr.Audit.PinRecoveryStart);

        if (!CloudReady())
            throw new DomainException(Tr.Auth.PinRecoveryCloudUnavailable);

        // The start is rate-limited per device ID; when it is refused, the exception carries the
        // support contact as its argument.
        if (!tickets.TryRegisterStart(device.Id))
            throw new DomainException(Tr.Auth.PinRecoveryCloudRateLimited, SupportContact);

        // A server-generated nonce is sent to the cloud and stored with the request ID and device
        // ID; VerifyCloudAsync and CloudStatusAsync can proceed only when they find it again for
        // the same device.
        var nonce = PinRecoveryGrant.NewServerNonce();
        var started = await cloud.StartAsync(nonce, ct);
        tickets.RememberCloud(started.RequestId, device.Id, nonce);

        db.AddSecurityEvent(Tr.Audit.PinRecoveryStart, SecurityEvent.SeverityCritical,
            device.Id.ToString(), new
            {
                started.RequestId,
                started.CodeSent,
                started.PhoneHint,
                started.EmailHint,
            });
        await db.SaveChangesAsync(ct);

        // Expiry is computed on the server clock. For example, Now 10:00:00 and ExpiresInSeconds
        // 300 give 10:05:00. The local support phone is used when the cloud sends none.
        return new CloudPinRecoveryStartedDto(
            started.RequestId, started.PhoneHint, started.EmailHint, started.CodeSent,
            started.CodeLength, Now.AddSeconds(started.ExpiresInSeconds),
            started.SupportCode, started.SupportPhone ?? Tr.Auth.RecoverySupportPhone);
    }

    /// <summary>Bulut OTP kodunu doğrular; onay gelirse kurtarma ticket'ı üretir.</summary>
    public async Task<PinRecoveryTicketDto> VerifyCloudAsync(VerifyCloudPinRecoveryRequest r, CancellationToken ct)
    {
        var device = await Device(r, ct, tracking: true);
        Audit(device, Tr.Audit.PinRecoveryCloudVerify);
        // The device lockout is checked before the cloud is contacted, so a locked device cannot
        // keep guessing codes.
        device.EnsureCanAttempt(Now);

        // Cihaz kimliği ve sır ile PIN kurtarma nonce'u yoksa bulut hiç aranmaz.
        var nonce = tickets.CloudNonce(r.RequestId, device.Id)
            ?? throw new DomainException(Tr.Auth.PinRecoveryTicketInvalid);
        CloudGrantResult result;
        try
        {
            // Only ASCII digits are forwarded, so input typed with spaces or dashes, such as "12
            // 34-56", becomes "123456".
            result = await cloud.VerifyAsync(r.RequestId, new string(r.Code.Where(char.IsAsciiDigit).ToArray()), nonce, ct);
        }
        catch (DomainException ex) when (ex.Code == Tr.Auth.PinRecoveryCloudCodeInvalid)
        {
            // Only the cloud's invalid-code error counts as a failed PIN attempt; any other
            // exception propagates without touching counters, and throw; rethrows the original
            // exception.
            device.RegisterFailedPin(Now);
            db.AddSecurityEvent("PinRecoveryCodeFailed", SecurityEvent.SeverityCritical,
                device.Id.ToString(), new { Method = Tr.Audit.PinRecoveryMethodCloud });
            await db.SaveChangesAsync(ct);
            throw;
        }

        // Onay henüz yoksa akış açıkça kapatılır.
        if (result.Grant is null)
            throw new DomainException(Tr.Auth.PinRecoveryTicketInvalid);

        // The request ID is dropped once a grant arrives, so it cannot resolve a nonce in any
        // later verify or status call.
        tickets.ForgetCloud(r.RequestId);
        return await BuildTicketAsync(device, Tr.Audit.PinRecoveryMethodCloud, null, null, ct);
    }

    /// <summary>Cihaz HTTP akışını bekletmeden bulut durumunu okur; onay biterse aynı akışta ticket üretir.</summary>
    public async Task<CloudPinRecoveryStatusDto> CloudStatusAsync(CloudPinRecoveryStatusRequest r, CancellationToken ct)
    {
        var device = await Device(r, ct, tracking: true);
        Audit(device, Tr.Audit.PinRecoveryCloudStatus);

        var nonce = tickets.CloudNonce(r.RequestId, device.Id)
            ?? throw new DomainException(Tr.Auth.PinRecoveryTicketInvalid);
        // While there is no grant, only the status is returned and the stored nonce stays in
        // place, so the client can poll again.
        var result = await cloud.StatusAsync(r.RequestId, nonce, ct);
        if (result.Grant is null)
            return new CloudPinRecoveryStatusDto(result.Status, null);

        tickets.ForgetCloud(r.RequestId);
        // The approver's name from the grant is stored in the ticket and later written to the
        // completion audit event.
        var ticket = await BuildTicketAsync(device, Tr.Audit.PinRecoveryMethodCloudApproval, null, result.Grant.ApprovedBy, ct);
        return new CloudPinRecoveryStatusDto(Tr.Auth.PinRecoveryStatusApproved, ticket);
    }

    /// <summary>Master girişi: Pro sahibinin kod16kurtarma dosyasındaki kodu doğrular.</summary>
    public async Task<PinRecoveryTicketDto> VerifyRecoveryCodeAsync(
        RecoveryCodeLoginRequest r, CancellationToken ct)
    {
        var device = await Device(r, ct, tracking: true);
        Audit(device, Tr.Audit.PinRecoveryAttempt);
        var now = Now;
        device.EnsureCanAttempt(now);

        // The static gate serializes load, compare and save of the shared failure counter; without
        // it, concurrent wrong guesses could each read the same count.
        await AdminRecoveryCodeStore.Gate.WaitAsync(ct);
        try
        {
            var state = await AdminRecoveryCodeStore.LoadAsync(db, ct);

            if (state.LockedUntil is { } at && at > now)
                throw new DomainException(Tr.Login.Locked, at.ToLocalTime());

            if (state.Hash is null)
                throw new DomainException(Tr.Auth.PinRecoveryCloudUnavailable);

            var code = AdminRecoveryCodeStore.Normalize(r.Code);
            if (!AdminRecoveryCodeStore.LooksValid(code) ||
                !AdminRecoveryCodeStore.Verify(code, state.Hash))
            {
                // For example, Failed 3 becomes 4 and is saved with no lock. Failed 4 becomes 5,
                // so LockedUntil is set to now plus Lockout and Failed resets to 0, which allows
                // five fresh attempts after the lock ends.
                var failed = state.Failed + 1;
                var lockUntil = failed >= 5
                    ? now.Add(AdminRecoveryCodeStore.Lockout)
                    : (DateTimeOffset?)null;
                await AdminRecoveryCodeStore.SaveAsync(db, state with
                {
                    Failed = lockUntil is null ? failed : 0,
                    LockedUntil = lockUntil ?? state.LockedUntil,
                }, now, ct: ct);

                // A wrong code also counts against the device's PIN attempts and against the
                // caller's IP.
                device.RegisterFailedPin(now);
                ipThrottle.RegisterFailure(Tr.Login.ThrottleIpPrefix + IpThrottle.KeyFor(http.HttpContext));
                db.AddSecurityEvent("PinRecoveryCodeFailed", SecurityEvent.SeverityCritical,
                    device.Id.ToString(), new
                    {
                        Method = Tr.Audit.PinRecoveryMethodAdminCode,
                        Locked = lockUntil.HasValue,
                    });
                await db.SaveChangesAsync(ct);

                // The attempt that triggers the lock reports the lock and its end time instead of
                // a plain invalid-code error.
                if (lockUntil is { } locked)
                    throw new DomainException(Tr.Login.Locked, locked.ToLocalTime());
                throw new DomainException(Tr.Auth.PinRecoveryCloudCodeInvalid);
            }

            // Doğru kod girildiğinde eski başarısız denemeler sıfırlanır.
            if (state.Failed > 0)
                await AdminRecoveryCodeStore.SaveAsync(db, state with { Failed = 0 }, now, ct: ct);

            // The code's CreatedAt is passed as the ticket's code version, which ties the ticket
            // to this exact code. The ticket is built while the gate is still held.
            return await BuildTicketAsync(device, Tr.Audit.PinRecoveryMethodAdminCode, state.CreatedAt, null, ct);
        }
        finally
        {
            // Releasing in finally frees the gate on every exit, including the throws above.
            AdminRecoveryCodeStore.Gate.Release();
        }
    }

    /// <summary>
    /// Ticket'ı tüketir ve yetkili kullanıcının PIN'ini yeniler; ardından tüm oturumlar kapatılır.
    /// </summary>
    public async Task<PinRecoveryCompletedDto> CompleteAsync(CompletePinRecoveryRequest r, CancellationToken ct)
    {
        var device = await Device(r, ct, tracking: true);
        Audit(device, Tr.Audit.PinRecoveryComplete);

        // A ticket is valid only for the device it was issued to; an unknown, foreign or
        // already-taken ticket is rejected.
        var entry = tickets.Take(r.Ticket, device.Id)
            ?? throw new DomainException(Tr.Auth.PinRecoveryTicketInvalid);

        var user = await db.Users.Include(u => u.Role)
            .FirstOrDefaultAsync(u => u.Id == r.UserId, ct);
        // The target user must exist, be active and hold ManageUsers; a user with no role is
        // rejected as well.
        if (user?.Role is null || !user.IsActive || !user.Role.Has(Permission.ManageUsers))
            throw new DomainException(Tr.Auth.PinRecoveryUserNotAuthorized);

        PinHasher.ValidateFormat(r.NewPin);
        // A PIN made of a single repeated digit is refused. For example, "1111" has one distinct
        // character and is rejected, while "1112" passes.
        if (r.NewPin.Distinct().Count() == 1)
            throw new DomainException(Tr.Users.PinTooRepetitive);
        await auth.EnsurePinUniqueAsync(r.NewPin, user.Id, ct);

        string? recoveryCode = null;
        var at = Now;

        // The branch is chosen by the method recorded in the ticket; only admin-code tickets need
        // the code version check and rotation.
        if (entry.Method == Tr.Audit.PinRecoveryMethodAdminCode)
        {
            await AdminRecoveryCodeStore.Gate.WaitAsync(ct);
            try
            {
                // If a new code has been created since the ticket was issued, CreatedAt no longer
                // matches and the ticket is refused.
                var state = await AdminRecoveryCodeStore.LoadAsync(db, ct);
                // Ticketla verilen kod değiştiyse eski ticket ölür.
                if (state.Hash is null || state.CreatedAt != entry.CodeVersion)
                    throw new DomainException(Tr.Auth.PinRecoveryTicketInvalid);

                user.RecoverPin(r.NewPin, at);
                audit.UserId = user.Id;
                audit.UserName = user.Name;

                db.AddSecurityEvent(Tr.Audit.PinRecoveryComplete, SecurityEvent.SeverityWarning,
                    user.Id.ToString(), new { MethodName = entry.Method, DeviceName = device.Name });
                // The PIN change and its audit event are saved before the recovery code is
                // rotated; the new code and its event are saved by the second SaveChangesAsync.
                await db.SaveChangesAsync(ct);

                // Kullanılan kurtarma kodu tüketildi; yerine yenisi üretilir.
                (recoveryCode, _) = await AdminRecoveryCodeStore.CreateAsync(db, user.Name, at, ct);
                db.AddSecurityEvent("AdminRecoveryCodeRotated", SecurityEvent.SeverityNormal,
                    AuditEvent.Entities.Setting, new { Reason = Tr.Audit.AdminRecoveryCodeReplaced });

                await db.SaveChangesAsync(ct);
            }
            finally
            {
                AdminRecoveryCodeStore.Gate.Release();
            }
        }
        else
        {
            user.RecoverPin(r.NewPin, at);
            audit.UserId = user.Id;
            audit.UserName = user.Name;

            db.AddSecurityEvent(Tr.Audit.PinRecoveryComplete, SecurityEvent.SeverityWarning,
                user.Id.ToString(), new
                {
                    MethodName = entry.Method,
                    DeviceName = device.Name,
                    ApprovedBy = entry.ApprovedBy,
                });
            await db.SaveChangesAsync(ct);
        }

        // Sessions are invalidated after either branch commits, so every existing login has to
        // sign in again.
        sessions.InvalidateAll();

        log.LogWarning("PIN recovered for user {User} via {Method} on device {Device}",
            user.Name, entry.Method, device.Name);

        // recoveryCode is non-null only on the admin-code path, and this response is the only
        // place the new code is returned in plain form.
        return new PinRecoveryCompletedDto(user.Name, entry.Method, recoveryCode);
    }

    /// <summary>Kullanıcı yönetimi ekranı kurtarma kodunu göstermeden "sizde var mı" diye sorabilsin.</summary>
    public async Task<AdminRecoveryCodeStatusDto> CodeStatusAsync(CancellationToken ct)
    {
        // The status is read without the device check or the gate, and only existence, creation
        // time and creator are returned.
        var state = await AdminRecoveryCodeStore.LoadAsync(db, ct);
        return new AdminRecoveryCodeStatusDto(state.Hash is not null, state.CreatedAt, state.CreatedBy);
    }

    /// <summary>
    /// Yeni kurtarma kodu üretir; eskisi ve onunla açılmış bekleyen ticketlar geçersiz olur.
    /// </summary>
    public async Task<AdminRecoveryCodeDto> CreateCodeAsync(OpContext ctx, CancellationToken ct)
    {
        // The gate keeps code creation from interleaving with verification or completion, which
        // read the same stored state.
        await AdminRecoveryCodeStore.Gate.WaitAsync(ct);
        try
        {
            var (code, at) = await AdminRecoveryCodeStore.CreateAsync(db, ctx.UserName, Now, ct);
            db.AddSecurityEvent("AdminRecoveryCodeCreated", SecurityEvent.SeverityNormal,
                AuditEvent.Entities.Setting, new { CreatedBy = ctx.UserName });
            await db.SaveChangesAsync(ct);
            return new AdminRecoveryCodeDto(code, at);
        }
        finally
        {
            AdminRecoveryCodeStore.Gate.Release();
        }
    }

    private async Task<PinRecoveryTicketDto> BuildTicketAsync(Device device, string method,
        DateTimeOffset? codeVersion, string? approvedBy, CancellationToken ct)
    {
        // Issue returns the opaque ticket and its expiry, which bind the device, method, code
        // version and approver.
        var (ticket, expiresAt) = tickets.Issue(device.Id, method, codeVersion, approvedBy);

        // Ticket açıldı = ikinci faktör tanındı: cihaz PIN deneme sayacı sıfırlanır.
        device.RegisterSuccessfulPin(Now);
        ipThrottle.RegisterSuccess(Tr.Login.ThrottleIpPrefix + IpThrottle.KeyFor(http.HttpContext));
        db.AddSecurityEvent("PinRecoveryTicketIssued", SecurityEvent.SeverityCritical,
            device.Id.ToString(), new { MethodName = method, ApprovedBy = approvedBy });
        await db.SaveChangesAsync(ct);

        // All active users are loaded and the ManageUsers check runs in memory; the name-sorted
        // result lists the users the client may choose in CompleteAsync.
        var users = await db.Users.AsNoTracking().Include(u => u.Role)
            .Where(u => u.IsActive).OrderBy(u => u.Name).ToListAsync(ct);
        var authorized = users
            .Where(u => u.Role is not null && u.Role.Has(Permission.ManageUsers))
            .Select(u => new LoginUserDto(u.Id, u.Name, u.Role!.Name))
            .ToList();

        return new PinRecoveryTicketDto(ticket, expiresAt, method, authorized);
    }

    /// <summary>
    /// The device name is stored as UserName until CompleteAsync overwrites it with the recovered
    /// user's identity.
    /// </summary>
    private void Audit(Device d, string op)
    {
        audit.DeviceId = d.Id;
        audit.UserName = d.Name;
        audit.Operation = op;
    }

    /// <summary>
    /// Any exception from IsAvailable is treated as unavailable; only the exception type name is
    /// logged.
    /// </summary>
    private bool CloudReady()
    {
        try { return cloud.IsAvailable; }
        catch (Exception ex)
        {
            log.LogInformation(Tr.Auth.PinRecoveryCloudStatusUnavailable, ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// The IP throttle is checked before the database is queried, so an IP over the threshold is
    /// stopped before any secret is verified.
    /// </summary>
    private async Task<Device> Device(PinRecoveryDeviceRequest r, CancellationToken ct, bool tracking = false)
    {
        // Akış başı eşiği geçmiş IP'nin şifre doğrulamasına değmeden kesilir.
        var throttleKey = Tr.Login.ThrottleIpPrefix + IpThrottle.KeyFor(http.HttpContext);
        ipThrottle.EnsureCanAttempt(throttleKey);

        var q = tracking ? db.Devices : db.Devices.AsNoTracking();
        var device = await q.FirstOrDefaultAsync(d => d.Id == r.DeviceId, ct);

        // An unknown device ID and a wrong secret take the same path, so the response does not
        // show which of the two failed.
        if (device is null || !device.VerifySecret(r.DeviceSecret))
        {
            ipThrottle.RegisterFailure(throttleKey);
            db.AddSecurityEvent("PinRecoveryDeviceRejected", SecurityEvent.SeverityCritical,
                r.DeviceId.ToString(), new { IpKey = IpThrottle.KeyFor(http.HttpContext), Tr.Audit.DeviceRejected });
            // The rejection event is saved before the exception is thrown, so the failed attempt
            // stays in the audit log.
            await db.SaveChangesAsync(ct);
            throw new DomainException(Tr.Auth.PinRecoveryDeviceRejected);
        }

        return device;
    }
}
