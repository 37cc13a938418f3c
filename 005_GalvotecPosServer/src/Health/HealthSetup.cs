/*
 * Registers the health subsystem's services and maps its HTTP endpoints: a health snapshot, a
 * support bundle download, and the lifecycle of remote support sessions. AddPosHealth runs during
 * service setup. MapPosHealth then resolves the loops and the remote support forwarder, ties them
 * to application start and stop, and maps routes under SupportRoutes.Prefix. Each mutating handler
 * builds an operation context, requires ManageSettings, calls RemoteSupportSessions, adds a
 * security event to PosDbContext and saves before responding. Expired sessions are swept whenever
 * the session list is requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Health;

/// <summary>Health subsystem'i DI + route'lara bağlar.</summary>
public static class HealthSetup
{
    public static IServiceCollection AddPosHealth(
        this IServiceCollection services, IConfiguration configuration, string dataDirectory)
    {
        // HealthOptions binds from the "Health" section, so the TLS settings read below come from
        // Health:Cloud:Tls.
        services.Configure<HealthOptions>(configuration.GetSection("Health"));
        services.AddSingleton(new HealthPaths(dataDirectory));
        services.AddSingleton(sp => new HealthCounters(sp.GetRequiredService<TimeProvider>()));
        services.AddSingleton<HealthLogSink>();
        services.AddSingleton(sp => new RunHistory(dataDirectory, sp.GetRequiredService<TimeProvider>()));
        services.AddSingleton(sp => new SelfHealJournal(sp.GetRequiredService<TimeProvider>()));
        // The connection runtime is passed as a lambda, so DatabaseConnectionInfo is resolved and
        // read each time the watchdog invokes it, not once at construction.
        services.AddSingleton(sp => new SqlWatchdog(
            () => sp.GetRequiredService<DatabaseConnectionInfo>().Runtime,
            sp.GetRequiredService<ServerStartupState>(),
            sp.GetRequiredService<SelfHealJournal>(), sp.GetRequiredService<HealthCounters>(),
            sp.GetRequiredService<IOptions<HealthOptions>>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<ILogger<SqlWatchdog>>()));
        services.AddSingleton<DiskJanitor>();
        services.AddSingleton<FiscalReconnectWatchdog>();
        services.AddSingleton<PermissionRepairRequester>();
        services.AddSingleton<HealthSnapshotBuilder>();
        services.AddSingleton<HealthReporter>();
        services.AddSingleton<HealthLoops>();
        services.AddSingleton<SupportBundleBuilder>();
        services.AddSingleton<RemoteSupportSessions>();
        services.AddSingleton<RemoteSupportForwarder>();
        services.AddSingleton<ClientErrorIntake>();
        // The named client's primary handler comes from CloudTlsHandlerFactory, built from the
        // bound Cloud.Tls options when the handler is created.
        services.AddHttpClient(HealthReporter.HttpClientName)
            .ConfigurePrimaryHttpMessageHandler(sp => sp.GetRequiredService<CloudTlsHandlerFactory>()
                .Create(sp.GetRequiredService<IOptions<HealthOptions>>().Value.Cloud.Tls));
        return services;
    }

    /// <summary>Health döngülerini ve uzak destek köprüsünü uygulama yaşam döngüsüne
    /// bağlar, health rotalarını eşler.</summary>
    public static void MapPosHealth(this WebApplication app)
    {
        var loops = app.Services.GetRequiredService<HealthLoops>();
        // Loops start only once the host reports it has started, and stop when shutdown begins.
        app.Lifetime.ApplicationStarted.Register(loops.Start);
        app.Lifetime.ApplicationStopping.Register(loops.Stop);
        var forwarder = app.Services.GetRequiredService<RemoteSupportForwarder>();
        // The forwarder subscribes here, at mapping time, before ApplicationStarted fires and
        // StartAsync runs.
        forwarder.Subscribe();
        app.Lifetime.ApplicationStarted.Register(() => forwarder.StartAsync(CancellationToken.None));
        // Shutdown blocks at most three seconds waiting for the forwarder to stop, then continues
        // whether or not it finished.
        app.Lifetime.ApplicationStopping.Register(() =>
            forwarder.StopAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(3)));
        ClientErrorEndpoints.MapClientErrors(app);

        // Every route in this group requires ManageSettings and is exempt from the license check;
        // the handlers below also call ctx.Require on their own operation context.
        var g = app.MapGroup(SupportRoutes.Prefix).WithTags("Health")
            .RequirePermission(Permission.ManageSettings)
            .LicenseExempt();

        g.MapGet("health", GetHealth).WithSummary("Sağlık ölçümüne (redaksiyonlu önizleme) anlık bakış");
        g.MapGet("bundle", DownloadBundle).WithSummary("Destek paketini indir (zip, anlık üretim)");
        g.MapGet("remote-sessions", ListSupportSessions)
            .WithSummary("Uzak desteğin durumu (Galvotec çevirir)");
        g.MapPost("remote-sessions", StartSupportSession)
            .RequireRateLimiting(PosRateLimits.HealthMutation)
            .WithSummary("Bakım kanalı aç (onaysız; onay payı varsa imzalı onay ister)");
        g.MapPost("remote-sessions/{id:guid}/connection", SetSupportConnection)
            .RequireRateLimiting(PosRateLimits.HealthMutation)
            .WithSummary("Bakım kodlarını sunucuya ver (cihaz sorar, belli süre içinde)");
        g.MapPost("remote-sessions/{id:guid}/end", EndSupportSession)
            .WithSummary("Yayını sonlandır");
    }

    private static async Task<SupportHealthDto> GetHealth(
        HealthSnapshotBuilder builder, HealthReporter reporter, TimeProvider time, CancellationToken ct)
    {
        var report = await builder.BuildAsync(ct);
        // Rules are evaluated against the freshly built report at the current UTC time from the
        // injected TimeProvider.
        var verdict = HealthRules.Evaluate(report, null, time.GetUtcNow());
        var dto = new SupportHealthDto
        {
            Report = report, Level = verdict.Level, Reasons = verdict.Reasons.ToList(),
            LastSentAt = reporter.LastSentAt, LastSendError = reporter.Diagnose(),
        };
        return dto;
    }

    private static async Task<IResult> DownloadBundle(
        SupportBundleBuilder bundles, OpContextFactory f, PosDbContext db, CancellationToken ct)
    {
        var ctx = await f.CreateAsync("health.bundle", false, ct);
        ctx.Require(Permission.ManageSettings);
        var (zip, fileName) = await bundles.BuildAsync(ct);
        // The audit entry records the user name and the zip size in bytes; because it is saved
        // before the file is returned, a failed save means no download.
        db.AddSecurityEvent("health.bundle", Audit.Cihaz, fileName, new { ctx.UserName, zip.Length });
        await db.SaveChangesAsync(ct);
        return TypedResults.File(zip, "application/zip", fileName);
    }

    // ---------------------------------------------------------------
    // Uzak bakım oturumları: süresi dolanlar liste sorgusunda temizlenir.
    // ---------------------------------------------------------------

    private static async Task SweepExpiredAsync(RemoteSupportSessions sessions, PosDbContext db, CancellationToken ct)
    {
        // ExpireDue hands back the sessions it ended, and each gets an automatic, time-expired end
        // event.
        var ended = sessions.ExpireDue();
        foreach (var s in ended)
            db.AddSecurityEvent("health.support.session.ended", Audit.Cihaz, s.Id.ToString(),
                new { endReason = $"{Audit.Auto}:{Audit.SureBitti}" });
        // Saves only when something expired, so a plain listing with nothing due writes nothing to
        // the database.
        if (ended.Count > 0)
            await db.SaveChangesAsync(ct);
    }

    private static async Task<List<RemoteSupportSessionDto>> ListSupportSessions(
        RemoteSupportSessions sessions, PosDbContext db, CancellationToken ct)
    {
        // Sweeping first means expired sessions have their end events recorded before the list is
        // built.
        await SweepExpiredAsync(sessions, db, ct);
        return sessions.List().Select(s => sessions.ToDto(s)).ToList();
    }

    private static async Task<IResult> StartSupportSession(
        StartRemoteSupportRequest r, RemoteSupportSessions sessions,
        OpContextFactory f, PosDbContext db, CancellationToken ct)
    {
        var ctx = await f.CreateAsync("health.support.start", false, ct);
        ctx.Require(Permission.ManageSettings); // kanal SADECE settings
        // The approver must exist and hold ManageSettings itself; a null approver makes the
        // comparison null, which is not true, so it also throws.
        if (ctx.Approver?.Permissions.Contains(Permission.ManageSettings) != true)
            throw new DomainException(ErrorCodes.ValidationFailed,
                "Kanal bir kullanıcı adına açılır (paylaşılan hesaba yayın yok).");
        (RemoteSupportSessions.Session Session, string Code, RemoteSupportSessions.Session? Replaced) start;
        try
        {
            // ctx.Approver is non-null here because the check above rejects null.
            // ArgumentExceptions from Start are turned into ValidationFailed.
            start = sessions.Start(r.StaffName, r.Minutes, ctx.Approver.UserName, r.Note, r.Kod16Destek);
        }
        catch (ArgumentException ex) { throw new DomainException(ErrorCodes.ValidationFailed, ex.Message); }
        // When Start displaced an earlier session, that session's end event is added before the
        // new start event, and both are saved together below.
        if (start.Replaced is { } m)
            db.AddSecurityEvent("health.support.session.ended", Audit.Cihaz, m.Id.ToString(),
                new { endReason = Audit.Degistirildi, byUser = ctx.UserName });
        db.AddSecurityEvent("health.support.session.started", Audit.Cihaz, start.Session.Id.ToString(),
            new { staffName = start.Session.StaffName, minutes = (int)(start.Session.ExpiresAt - start.Session.StartedAt).TotalMinutes,
                  approvedBy = ctx.Approver.UserName, byUser = ctx.UserName, code = start.Session.CodeHash,
                  note = start.Session.Note, kanal = start.Session.Kod16Destek ? Audit.Galvotec : Audit.YerelKanal });
        await db.SaveChangesAsync(ct);
        return TypedResults.Ok(sessions.ToDto(start.Session, start.Code));
    }

    /// <summary>Bakım bağlantı kimliğini ve parolasını oturuma yazar.</summary>
    private static async Task<IResult> SetSupportConnection(
        Guid id, RemoteSupportConnectionRequest r, RemoteSupportSessions sessions,
        OpContextFactory f, PosDbContext db, CancellationToken ct)
    {
        var ctx = await f.CreateAsync("health.support.connection", false, ct);
        ctx.Require(Permission.ManageSettings);
        RemoteSupportSessions.Session? s;
        try
        {
            // Null fields become empty strings and are trimmed before SetConnection validates
            // them; its ArgumentExceptions map to ValidationFailed.
            s = sessions.SetConnection(id, (r.ConnectionId ?? "").Trim(), (r.Password ?? "").Trim());
        }
        catch (ArgumentException ex) { throw new DomainException(ErrorCodes.ValidationFailed, ex.Message); }
        // A null result means no live session has this id, and it is reported as NotFound.
        if (s is null) throw new DomainException(ErrorCodes.NotFound, "Oturum yok veya sona erdi.");
        // Only the connection id is audited; the password is not written to the event.
        db.AddSecurityEvent("health.support.connection", Audit.Cihaz, id.ToString(),
            new { connectionId = s.ConnectionId, byUser = ctx.UserName });
        await db.SaveChangesAsync(ct);
        return TypedResults.Ok(sessions.ToDto(s));
    }

    private static async Task<IResult> EndSupportSession(
        Guid id, EndRemoteSupportRequest r, RemoteSupportSessions sessions,
        OpContextFactory f, PosDbContext db, CancellationToken ct)
    {
        var ctx = await f.CreateAsync("health.support.end", false, ct);
        ctx.Require(Permission.ManageSettings);
        // Only KullaniciDurdurdu is accepted from the client; any other reason, or a missing body,
        // is recorded as Admin.
        var s = sessions.End(id, r?.Reason == Audit.KullaniciDurdurdu ? Audit.KullaniciDurdurdu : Audit.Admin);
        // End returns null for a session that is already over, so a repeated end call yields
        // NotFound instead of a second audit event.
        if (s is null) throw new DomainException(ErrorCodes.NotFound, "Oturum zaten sonuçlanmış.");
        db.AddSecurityEvent("health.support.session.ended", Audit.Cihaz, id.ToString(),
            new { endReason = s.EndReason, byUser = ctx.UserName });
        await db.SaveChangesAsync(ct);
        return TypedResults.Ok(sessions.ToDto(s));
    }
}
