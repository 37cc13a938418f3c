/*
 * Registers the menu board services and maps the menu board HTTP API of the POS server. Nearly
 * every handler forwards its request to the cloud client and turns a QrMenuCloudException into a
 * local problem-details response. A group filter checks the MenuBoardLicense singleton before any
 * handler runs. Write endpoints go through Audited, which records a security event only after the
 * cloud call succeeds. The state read, screen claim and screen delete also call SyncStateAsync, so
 * the local feed flag follows whether any screen exists. Uploads stream the body to a temporary
 * file while hashing it, so the whole file is never held in memory.
 */
using System.Text.RegularExpressions;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.QrMenu;
using Galvotec.Pos.Server.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Net.Http.Headers;

namespace Galvotec.Pos.Server.MenuBoard;

public static partial class MenuBoardEndpoints
{
    /// <summary>
    /// Error code the group filter returns with 403 when the license reports FreePlanBlocked; being
    /// a public const, other code can compare a response code against it.
    /// </summary>
    public const string FreePlanCode = "menuboard_free_plan";

    public const string FreePlanMessage =
        "Menü ekranı Lokmo Standart pakette (QR Menü dahil).";

    /// <summary>
    /// Accepts exactly 32 lowercase hex characters followed by .jpg, .png or .webp; an uppercase
    /// hex name or "../x.png" fails.
    /// </summary>
    [GeneratedRegex("^[a-f0-9]{32}\\.(jpg|png|webp)$")]
    private static partial Regex MenuBoardMediaFileRx();

    /// <summary>
    /// The configuration argument is optional; without it, default options are still registered so
    /// IOptions&lt;MenuBoardServerOptions&gt; resolves.
    /// </summary>
    public static IServiceCollection AddPosMenuBoard(
        this IServiceCollection services,
        IConfiguration? configuration = null)
    {
        // When given, options are bound from the "MenuBoard" section of that configuration.
        if (configuration is not null)
        {
            services.Configure<MenuBoardServerOptions>(configuration.GetSection("MenuBoard"));
        }
        else
        {
            services.AddOptions<MenuBoardServerOptions>();
        }

        // All menu board services are singletons, so every request shares one cloud client, one
        // license and one health instance.
        services.AddSingleton<IMenuBoardCloudClient, MenuBoardCloudClient>();
        // The group filter resolves this singleton on each request.
        services.AddSingleton<MenuBoardLicense>();
        services.AddSingleton<MenuBoardHealth>();
        services.AddSingleton<MenuBoardHealthMonitor>();
        // The hosted service is resolved from the same singleton rather than constructed again, so
        // the running monitor is the instance other code injects.
        services.AddHostedService(sp => sp.GetRequiredService<MenuBoardHealthMonitor>());
        return services;
    }

    public static void MapMenuBoardEndpoints(this IEndpointRouteBuilder app)
    {
        // Menü ekranı paketin özelliği — bulut da eder, burada da.
        var v = app.MapGroup("/menu-board")
            .WithTags("MenuBoard")
            .RequireManageForWrites()
            .RequirePermission(Permission.ManageSettings)
            .AddEndpointFilter(async (ctx, next) =>
            {
                // Resolved per request from the request's service provider, since the filter
                // lambda has no constructor injection.
                var license = ctx.HttpContext.RequestServices.GetRequiredService<MenuBoardLicense>();
                // The free-plan check comes first, so a license that is both blocked and disabled
                // gets the plan-specific code.
                if (license.FreePlanBlocked)
                {
                    return Error(403, MenuBoardEndpoints.FreePlanCode, MenuBoardEndpoints.FreePlanMessage);
                }
                if (!license.Enabled)
                {
                    return Error(403, "menuboard_disabled", "Bu lisansta menü ekranı özelliği aktif değil.");
                }
                // Reached only when both license checks pass.
                return await next(ctx);
            });

        // The only read endpoint that refreshes health and the local feed flag from cloud data.
        v.MapGet("/state", async (
                IMenuBoardCloudClient c, PosDbContext db,
                QrMenuSignal signal, MenuBoardHealth health,
                TimeProvider time, CancellationToken ct) =>
            {
                MenuBoardStateDto state;
                try
                {
                    state = await c.GetStateAsync(ct);
                }
                catch (QrMenuCloudException ex)
                {
                    // A cloud failure returns before the health update and sync, so local health
                    // and feed keep their last known values.
                    return Error(ex);
                }

                // Health is updated from the cloud's screen list, stamped with the current UTC
                // time from the injected TimeProvider.
                health.Update(state.Screens, time.GetUtcNow());

                // Beklemedeki eşitleme ipini yerelde kur + QR menüye de haber ver.
                await MenuBoardEndpoints.SyncStateAsync(
                    db, signal, state.Screens.Count > 0, time, ct);

                // Returns the cloud state as received, serialized with the shared POS JSON
                // options.
                return Results.Json(state, PosJson.Options);
            })
            .WithSummary("Menü ekranı durumu (ekranlar + dosya kataloğu)");

        // ---- Ekranlar ----

        v.MapPost("/screens/claim", async (MenuBoardClaimRequest r,
                IMenuBoardCloudClient c, PosDbContext db,
                QrMenuSignal signal, TimeProvider time, CancellationToken ct) =>
            {
                // The audit id comes from the returned screen's Id; the details hold only the
                // request fields, not the claim code itself.
                var result = await Audited(db, "claim", nameof(MenuBoardScreenDto),
                    () => c.ClaimAsync(r, ct), s => s.Id.ToString(),
                    new
                    {
                        r.Name,
                        r.Orientation,
                        r.Rotation,
                        r.GroupId,
                    },
                    ct);
                // Audited returns a problem result with status 400 or above when the cloud call
                // fails; sync is skipped then.
                if (result is IStatusCodeHttpResult { StatusCode: >= 400 })
                {
                    return result;
                }

                // After a successful claim at least one screen exists, so hasScreens is passed as
                // true without fetching the state.
                await SyncStateAsync(db, signal, true, time, ct);
                return result;
            })
            .WithSummary("Ekran eşleştir: kod + isim + yön");

        // No sync follows an update, because an update does not change how many screens exist.
        v.MapPut("/screens/{id:guid}", (Guid id, MenuBoardScreenRequest r,
                IMenuBoardCloudClient c, PosDbContext db, CancellationToken ct) =>
                Audited<MenuBoardScreenDto>(db, "screen_update", nameof(MenuBoardScreenDto),
                    () => c.UpdateScreenAsync(id, r, ct), _ => id.ToString(),
                    new
                    {
                        r.Name,
                        r.Orientation,
                        r.Rotation,
                        r.SoldOut,
                        r.Theme,
                        r.ScheduleId,
                        r.PlaylistId,
                        r.GroupId,
                    },
                    ct));

        // After the delete, the state is fetched again whatever the delete's result, because
        // removing the last screen must turn the feed flag off.
        v.MapDelete("/screens/{id:guid}", async (Guid id,
                IMenuBoardCloudClient c, PosDbContext db,
                QrMenuSignal signal, TimeProvider time, CancellationToken ct) =>
            {
                // The delete has no body, so the delegate returns a placeholder true and noContent
                // makes a successful call answer 204.
                var result = await Audited(db, "screen_delete", nameof(MenuBoardScreenDto),
                    async () =>
                    {
                        await c.DeleteScreenAsync(id, ct);
                        return true;
                    }, _ => id.ToString(), null, ct, noContent: true);

                try
                {
                    var state = await c.GetStateAsync(ct);
                    await SyncStateAsync(db, signal, state.Screens.Count > 0, time, ct);
                }
                catch (QrMenuCloudException)
                {
                    // Durum alınamazsa eşitleme bir sonraki /state çağrısına kalır.
                }

                // The delete's own result is returned, so a failed state fetch never changes the
                // response.
                return result;
            });

        // ---- Ekran grupları ----

        v.MapPut("/groups/{id:guid}", (Guid id, MenuBoardGroupDto r,
                IMenuBoardCloudClient c, PosDbContext db, CancellationToken ct) =>
                Audited<MenuBoardGroupDto>(db, "group_update", nameof(MenuBoardGroupDto),
                    () => c.PutGroupAsync(id, r, ct), _ => id.ToString(),
                    new { r.Name, r.Stagger, r.ScheduleId, r.PlaylistId }, ct));

        // Same placeholder-result pattern as the screen delete, but with no state sync afterwards.
        v.MapDelete("/groups/{id:guid}", (Guid id, IMenuBoardCloudClient c,
                PosDbContext db, CancellationToken ct) =>
                Audited(db, "group_delete", nameof(MenuBoardGroupDto), async () =>
                {
                    await c.DeleteGroupAsync(id, ct);
                    return true;
                }, _ => id.ToString(), null, ct, noContent: true));

        // ---- Listeler ----

        v.MapPut("/playlists/{id:guid}", (Guid id, MenuBoardPlaylistDto r,
                IMenuBoardCloudClient c, PosDbContext db, CancellationToken ct) =>
                Audited<MenuBoardPlaylistDto>(db, "playlist_update", nameof(MenuBoardPlaylistDto),
                    () => c.PutPlaylistAsync(id, r, ct), _ => id.ToString(),
                    new { r.Name, Scenes = r.Scenes.Count }, ct));

        // Deletes the playlist in the cloud and audits it under the playlist entity name; answers
        // 204 on success.
        v.MapDelete("/playlists/{id:guid}", (Guid id, IMenuBoardCloudClient c,
                PosDbContext db, CancellationToken ct) =>
                Audited(db, "playlist_delete", nameof(MenuBoardPlaylistDto), async () =>
                {
                    await c.DeletePlaylistAsync(id, ct);
                    return true;
                }, _ => id.ToString(), null, ct, noContent: true));

        // ---- Takvimler ----

        v.MapPut("/schedules/{id:guid}", (Guid id, MenuBoardScheduleDto r,
                IMenuBoardCloudClient c, PosDbContext db, CancellationToken ct) =>
                Audited<MenuBoardScheduleDto>(db, "schedule_update", nameof(MenuBoardScheduleDto),
                    () => c.PutScheduleAsync(id, r, ct), _ => id.ToString(),
                    new { r.Name, Rules = r.Rules.Count }, ct));

        // Deletes the schedule in the cloud and audits it under the schedule entity name; answers
        // 204 on success.
        v.MapDelete("/schedules/{id:guid}", (Guid id, IMenuBoardCloudClient c,
                PosDbContext db, CancellationToken ct) =>
                Audited(db, "schedule_delete", nameof(MenuBoardScheduleDto), async () =>
                {
                    await c.DeleteScheduleAsync(id, ct);
                    return true;
                }, _ => id.ToString(), null, ct, noContent: true));

        // ---- Dosyalar ----

        v.MapPost("/media", async (HttpContext http, [FromQuery] string fileName,
                [FromQuery] string? posterId,
                IMenuBoardCloudClient c, PosDbContext db, CancellationToken ct) =>
            {
                // 100 MiB, which is 104,857,600 bytes.
                const long maxFile = 100L * 1024 * 1024;

                // Sunucu gövde sınırı da dosya sınırına çekilir — gövde asla RAM'e yüklenmez.
                var bodyFeature = http.Features.Get<IHttpMaxRequestBodySizeFeature>();
                // The feature becomes read-only once reading the body has started, so the limit is
                // set only while that is still possible.
                if (bodyFeature is { IsReadOnly: false })
                {
                    // One byte above the file limit, so a body that just crosses it is still read
                    // and rejected by the loop with this endpoint's own 413 response.
                    bodyFeature.MaxRequestBodySize = maxFile + 1;
                }
                // A declared Content-Length rejects an oversized upload before anything is
                // written; a body sent without a length skips this check and relies on the loop.
                if (http.Request.ContentLength is { } declared && declared > maxFile)
                {
                    return Error(413, "menuboard_too_large", "Dosya en fazla 100 MB olabilir.");
                }

                // Diskten diske + akarken sha256 — RAM'de dosya yok.
                var file = new FileStream(
                    Path.Combine(Path.GetTempPath(), "lm-up-" + Guid.NewGuid().ToString("N") + ".bin"),
                    FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
                    bufferSize: 81920,
                    FileOptions.DeleteOnClose | FileOptions.Asynchronous);
                // The file was opened with DeleteOnClose, so disposing it in the finally block
                // removes the temp file on every return path.
                try
                {
                    using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(
                        System.Security.Cryptography.HashAlgorithmName.SHA256);
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await http.Request.Body.ReadAsync(buffer, ct)) > 0)
                    {
                        // Checked before writing, so the file never exceeds maxFile; with
                        // 104,800,000 bytes written, a further 81,920-byte read gives 104,881,920
                        // and returns 413.
                        if (file.Length + read > maxFile)
                        {
                            return Error(413, "menuboard_too_large",
                                "Dosya en fazla 100 MB olabilir.");
                        }
                        // Hash and file receive the same chunk in the same order, so the digest
                        // matches the stored bytes.
                        sha.AppendData(buffer, 0, read);
                        await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    }
                    // Lowercase hex of the SHA-256 digest, 64 characters.
                    var sha256 = Convert.ToHexStringLower(sha.GetHashAndReset());
                    // An empty body is rejected only after the loop, because its length is known
                    // only once reading ends.
                    if (file.Length == 0)
                    {
                        return Error(400, "menuboard_empty_file", "Dosya boş.");
                    }
                    await file.FlushAsync(ct);
                    // Rewound so the cloud client reads the upload from its first byte.
                    file.Position = 0;

                    // Media parameters are dropped: "image/png; charset=x" becomes "image/png"; a
                    // missing or empty type falls back to application/octet-stream below.
                    var type = http.Request.ContentType?.Split(';')[0].Trim();
                    // Path.GetFileName keeps only the last segment, so "a/b/clip.mp4" is sent as
                    // "clip.mp4"; a blank name becomes null.
                    var name = string.IsNullOrWhiteSpace(fileName)
                        ? null
                        : Path.GetFileName(fileName);

                    // A poster id is passed on only when it is 32 lowercase hex characters; any
                    // other value is dropped silently rather than rejected.
                    var posterHex = posterId is { Length: 32 }
                                    && posterId.All(char.IsAsciiHexDigitLower)
                        ? posterId
                        : null;
                    // The audit id is the Id of the media record the cloud returns; the details
                    // log name, size and poster.
                    return await Audited(db, "media_upload", nameof(MenuBoardMediaDto),
                        () => c.UploadMediaStreamAsync(
                            file, sha256, string.IsNullOrEmpty(type) ? "application/octet-stream" : type,
                            name, posterHex, ct),
                        m => m.Id,
                        new { Name = name, Size = file.Length, Poster = posterHex },
                        ct);
                }
                finally
                {
                    // Disposed asynchronously after the upload call has finished reading the
                    // stream.
                    await file.DisposeAsync();
                }
            })
            .WithSummary("Dosya yükle (video/foto) + IsTemplate ise ZIP içinde assets/poster.* afişiyle");

        // Media GETs are not audited, so no database context is injected here.
        v.MapGet("/media/{file}", async (string file, IMenuBoardCloudClient c,
                HttpContext http, CancellationToken ct) =>
            {
                // Yalnızca hash adlı dosyalar: "..", "/" gibi adlar Cloud'a geçmez.
                if (!MenuBoardMediaFileRx().IsMatch(file))
                {
                    // A rejected name gets the same 404 as a missing file, so the response does
                    // not reveal which check failed.
                    return Error(404, "menuboard_media_not_found", "Bulunamadı.");
                }
                try
                {
                    var media = await c.GetMediaFileAsync(file, ct);
                    if (media is null)
                    {
                        return Error(404, "menuboard_media_not_found", "Bulunamadı.");
                    }
                    // Marked no-store so clients do not cache the media response.
                    http.Response.Headers.CacheControl = "no-store";
                    // Item1 of the tuple is sent as the body bytes and Item2 as the content type.
                    return Results.Bytes(media.Value.Item1, media.Value.Item2);
                }
                catch (QrMenuCloudException ex)
                {
                    return Error(ex);
                }
            })
            .WithSummary("Yer İmi afişi / önizleme (hmac'li dosya, paket içinden)");

        v.MapDelete("/media/{id}", (string id, IMenuBoardCloudClient c, PosDbContext db, CancellationToken ct) =>
            {
                // Ids must be 8 to 64 ASCII letters or digits; anything else gets 404 without
                // reaching the cloud or writing an audit row.
                if (id.Length is < 8 or > 64 || !id.All(char.IsAsciiLetterOrDigit))
                {
                    // Wrapped in Task.FromResult because the other branch returns Audited's
                    // Task<IResult>.
                    return Task.FromResult(Error(404, "menuboard_media_not_found", "Bulunamadı."));
                }
                return Audited(db, "media_delete", nameof(MenuBoardMediaDto), async () =>
                {
                    await c.DeleteMediaAsync(id, ct);
                    return true;
                }, _ => id, null, ct, noContent: true);
            });

        // ---- Önizleme ----

        v.MapPost("/preview", (Guid? screenId, Guid? playlistId,
                IMenuBoardCloudClient c, CancellationToken ct) =>
            Cloud<MenuBoardPreviewDto>(() => c.PreviewAsync(screenId, playlistId, ct)))
            .WithSummary("Önizleme (ekran veya liste için)");
    }


    // Hata/audit: menü-board yazma uçlarının ortak şablonu.
    private static async Task<IResult> Audited<T>(
        PosDbContext db,
        string operation,
        string entity,
        Func<Task<T>> call,
        Func<T, string> id,
        object? details,
        CancellationToken ct,
        bool noContent = false)
    {
        // Shared by every write endpoint: call the cloud, then audit, then answer.
        T result;
        try
        {
            // If the call throws, no security event is added and nothing is saved.
            result = await call();
        }
        catch (QrMenuCloudException ex)
        {
            return Error(ex);
        }
        // The id delegate gets the call's result; delete endpoints ignore their placeholder result
        // and use the route id.
        db.AddSecurityEvent(operation, entity, id(result), details);
        // Saved with the request's cancellation token, after the cloud change has already been
        // made.
        await db.SaveChangesAsync(ct);
        // Deletes answer 204; all other writes return the cloud's result as JSON.
        return noContent ? Results.NoContent() : Results.Json(result, PosJson.Options);
    }

    // Bulut hatası yerel yanıta çevrilir: 401 → 502, aralık dışı durum → 503.
    internal static IResult Error(QrMenuCloudException ex)
    {
        // A status of 404 stays 404, while a missing status or one outside 400–599 such as 302
        // becomes 503.
        var status = ex.Status is { } s && (int)s is >= 400 and < 600 ? (int)s : 503;
        if (status == StatusCodes.Status401Unauthorized)
        {
            status = StatusCodes.Status502BadGateway;
        }
        return Error(status, ex.Code, ex.Message);
    }

    /// <summary>
    /// The message fills both Title and Detail, and the HTTP status matches the body's Status
    /// field.
    /// </summary>
    private static IResult Error(int status, string code, string message) =>
        Results.Json(new PosProblemDetails
        {
            Status = status,
            Code = code,
            Title = message,
            Detail = message,
        }, PosJson.Options, "application/problem+json", statusCode: status);

    /// <summary>
    /// For calls that need no audit row, such as preview: the cloud result goes straight to JSON
    /// and cloud errors are mapped by Error.
    /// </summary>
    private static async Task<IResult> Cloud<T>(Func<Task<T>> call)
    {
        try
        {
            return Results.Json(await call(), Contracts.PosJson.Options);
        }
        catch (Galvotec.Pos.Server.QrMenu.QrMenuCloudException ex)
        {
            return Error(ex);
        }
    }

    // Durum değişmediyse sinyal de gönderilmez.
    internal static async Task SyncStateAsync(
        PosDbContext db,
        QrMenuSignal signal,
        bool hasScreens,
        TimeProvider time,
        CancellationToken ct)
    {
        // SetAsync receives the local time from the injected TimeProvider, and the signal fires
        // only when it reports a change.
        if (await MenuBoardFeed.SetAsync(db, hasScreens, time.GetLocalNow(), ct))
        {
            signal.Changed();
        }
    }
}
