/*
 * Registers the backup HTTP API under /api/v1/backup: listing, creating, downloading, uploading
 * and restoring backups, backup settings and passphrase, and the integrity state with its confirm
 * and acknowledge actions. Each handler gets BackupManager from the request services and hands the
 * work to it, so the endpoints only gate access and shape input and output. Changing handlers
 * first build an operation context named after the action and check ManageSettings on it.
 * Passphrase change, restore and deletion confirmation also reject the call unless an approver
 * holding ManageSettings is present.
 */
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Galvotec.Pos.Server.Update;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>Yedekleme uç noktaları — <see cref="Permission.ManageSettings"/>.</summary>
public static class BackupEndpoints
{
    /// <summary>
    /// Upload cap of 2 GiB: 2 × 1024 × 1024 × 1024 = 2,147,483,648 bytes; the long suffix keeps the
    /// product from overflowing int.
    /// </summary>
    private const long ImportMaxBytes = 2L * 1024 * 1024 * 1024;

    public static void MapBackupEndpoints(this IEndpointRouteBuilder app)
    {
        // Validation filter, ManageSettings requirement and license exemption are set on the
        // group, so every route below inherits them.
        var group = app.MapGroup("/api/v1/backup").WithTags("Yedekleme")
            .AddEndpointFilter<ValidationFilter>().RequirePermission(Permission.ManageSettings).LicenseExempt();

        group.MapGet("/", async (BackupManager m, CancellationToken ct) =>
                await m.ListAsync(ct))
            .WithSummary("Yedek listesi (yerel + harici klasör).");

        group.MapPost("/", async (CreateBackupNowRequest r, BackupManager m, OpContextFactory f, CancellationToken ct) =>
            {
                // Parola POST gövdesinde (sorgu geçmişe/loglara düşmesin).
                var ctx = await f.CreateAsync("backup.create", ct: ct);  ctx.Require(Permission.ManageSettings);
                return await m.CreateAsync(BackupKind.Manual, r.Password, ct);
            })
            .WithSummary("Şimdi yedekle (parola verilmezse ayarlardaki yedek parolası ya da makine anahtarı).")
            .RequireRateLimiting("auth");

        group.MapGet("/files/{fileName}", async (string fileName, BackupManager m, CancellationToken ct) =>
            {
                // BackupManager turns the route value into a full path; the download name is then
                // taken from that path rather than from the raw route value.
                var path = await m.ResolveForExportAsync(fileName, ct);
                return Results.File(path, "application/octet-stream", Path.GetFileName(path));
            })
            .WithSummary("Yedek dosyasını indir (dışa aktarma; .k16bak).");

        group.MapPost("/import", async (HttpContext http, BackupManager m, OpContextFactory f, CancellationToken ct) =>
            {
                var ctx = await f.CreateAsync("backup.import", ct: ct);
                ctx.Require(Permission.ManageSettings);
                // bu uçta gövde boyut sınırı 2 GB
                var limit = http.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
                // The server's own body limit is raised to one byte above the cap, but only when
                // the feature exists and is still writable. Once the body has begun to be read the
                // feature is read-only, and the server default stays in force.
                if (limit is { IsReadOnly: false }) limit.MaxRequestBodySize = ImportMaxBytes + 1;
                // A declared length of 2,147,483,649 is rejected here with a validation error
                // before any reading. A request without Content-Length gives null, so the lifted
                // comparison is false and only the server limit set above bounds the stream.
                if (http.Request.ContentLength > ImportMaxBytes)
                    throw new DomainException("validation_failed", "Yedek dosyası 2 GB'tan büyük olamaz.");
                // An empty or whitespace fileName query value becomes null, so the manager gets no
                // hint rather than a blank one.
                var hint = http.Request.Query["fileName"].ToString();
                return await m.ImportAsync(string.IsNullOrWhiteSpace(hint) ? null : hint, http.Request.Body,
                    ctx.UserName, ct);
            })
            .WithSummary("Yedek dosyası yükle (application/octet-stream, en çok 2 GB; ManageSettings). Geri yükleme ayrıca /restore + PIN ile.")
            .RequireRateLimiting("auth");

        group.MapGet("/settings", async (BackupManager m, CancellationToken ct) =>
            await m.GetSettingsAsync(ct));

        group.MapPut("/settings", async (UpdateBackupSettingsRequest r, BackupManager m, OpContextFactory f, CancellationToken ct) =>
            {
                var ctx = await f.CreateAsync("backup.settings", ct: ct);  ctx.Require(Permission.ManageSettings);
                return await m.SaveSettingsAsync(r, ctx.UserName, ct);
            })
            .WithSummary("Zaman, saklama (günlük/haftalık), harici klasör, bulut kancası, yedek parolası (yalnız yazılır).");

        group.MapPost("/passphrase", async (ChangeBackupPassphraseRequest r, BackupManager m, OpContextFactory f, CancellationToken ct) =>
            {
                var ctx = await f.CreateAsync("backup.passphrase", ct: ct);  ctx.Require(Permission.ManageSettings);
                // A missing approver makes the expression null, which is not true, so the request
                // fails with approval_required, just as it does when the approver lacks
                // ManageSettings.
                if (ctx.Approver?.Permissions.Contains(Permission.ManageSettings) != true)
                    throw new DomainException("approval_required", "Yedek parolasını değiştirme");
                return await m.ChangePassphraseAsync(r, ctx.UserName, ct);
            })
            .WithSummary("Yedek parolasını değiştir (ManageSettings + X-Approval-Pin; eski parola türetilmiş anahtarla doğrulanır; parola saklanmaz).")
            .RequireRateLimiting("auth");

        group.MapPost("/restore", async (RestoreBackupRequest r, BackupManager m, OpContextFactory f, CancellationToken ct) =>
            {
                var ctx = await f.CreateAsync("backup.restore", ct: ct);  ctx.Require(Permission.ManageSettings);
                if (ctx.Approver?.Permissions.Contains(Permission.ManageSettings) != true)
                    throw new DomainException("approval_required", "Yedekten geri yükleme");
                return await m.RestoreAsync(r, ctx.UserName, ct);
            })
            .WithSummary("Yedekten geri yükleme (ManageSettings + X-Approval-Pin; bakım modu, önce güvenlik yedeği, uyuşmazlıkta otomatik geri alma).")
            .RequireRateLimiting("auth");

        group.MapGet("/integrity", (BackupManager m, IServiceProvider sp) =>
            {
                var i = m.GetIntegrity();
                // GetService returns null when UpdateStateStore is not registered, so the rollback
                // notice is optional and its absence leaves the integrity result unchanged.
                var notice = sp.GetService<UpdateStateStore>()?.Get().RollbackHalt?.Notice;
                // Both notices are kept, rollback first: with rollback notice A and integrity
                // notice B the result is "A · B", and with no integrity notice it is just A.
                return notice == null ? i : i with { Notice = i.Notice == null ? notice : notice + " · " + i.Notice };
            })
            .WithSummary("Şüpheli yedek durumu + otomatik kurtarma bildirimi + destek uyarısı.");

        group.MapPost("/integrity/confirm-deletion", async (BackupManager m, BackupTrigger trigger,
                OpContextFactory f, CancellationToken ct) =>
            {
                var ctx = await f.CreateAsync("backup.suspicious-accept", ct: ct);
                ctx.Require(Permission.ManageSettings);
                if (ctx.Approver?.Permissions.Contains(Permission.ManageSettings) != true)
                    throw new DomainException("approval_required", "Silmenin bilerek yapıldığını onaylama");
                // The state is read before confirming, so a new manual backup is requested only
                // when this call moves integrity from suspicious to not suspicious, not on
                // repeated confirmations.
                var wasSuspicious = m.GetIntegrity().Suspicious;
                var result = await m.ConfirmDeletionAsync(ctx.UserName, ct);
                // Artık bilerek silindi → yeni taban için bir yedek iste.
                if (wasSuspicious && !result.Suspicious) trigger.Request(BackupKind.Manual);
                return result;
            })
            .WithSummary("\"Bu silme bilerek yapıldı\" (ManageSettings + X-Approval-Pin): son durum sağlam kabul edilir, son sağlam yedeğin kilidi kalkar.")
            .RequireRateLimiting("auth");

        group.MapPost("/integrity/ack-auto-restore", async (BackupManager m, OpContextFactory f, CancellationToken ct) =>
            {
                var ctx = await f.CreateAsync("backup.auto-restore-ack", ct: ct);
                ctx.Require(Permission.ManageSettings);
                // Unlike deletion confirmation, this handler checks no approver; ManageSettings on
                // the operation context is enough.
                return await m.AcknowledgeAutoRestoreAsync(ctx.UserName, ct);
            })
            .WithSummary("Otomatik kurtarma bildirimini \"gördüm\" olarak kapatır.");
    }
}
