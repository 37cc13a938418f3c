/*
 * Provides the HTTP API under /api/v1/customer-display for customer-screen media: reading the
 * configuration, setting order and per-image duration, uploading, deleting and serving files. PUT,
 * POST and DELETE each run their load, change and save steps under one static semaphore, so in
 * this process those sequences do not overlap. Uploads are buffered in memory, checked for size
 * and sniffed by signature, written to disk under a generated name, and then recorded in the
 * database. Responses that return the configuration are built by ToDto together with the
 * restaurant name from settings.
 */
using Galvotec.Pos.Contracts.CustomerDisplay;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.CustomerDisplay;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Integration.Delivery;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Endpoints;

public static class CustomerDisplayEndpoints
{
    /// <summary>
    /// Subfolder of the data directory that the file-serving GET reads from; upload and delete get
    /// their directory from CustomerDisplayStore.MediaDirectory instead.
    /// </summary>
    private const string Folder = "customer-display";

    public static void MapCustomerDisplayEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/v1/customer-display")
            .WithTags("Müşteri ekranı")
            .RequireManageForWrites();

        group.MapGet("/", async (DataDirectory data, PosDbContext db, CancellationToken ct) =>
        {
            // Read-only path: loads without tracking and does not take Gate, so it can run
            // alongside a write.
            var (media, seconds) = await CustomerDisplayStore.LoadAsync(db, data.Path, track: false, ct);
            var businessName = await db.Settings.AsNoTracking().Select(s => s.RestaurantName).FirstOrDefaultAsync(ct);
            return ToDto(media, seconds, businessName);
        })
        .WithSummary("Müşteri ekranı medyası, sırası ve görsel başı süre.");

        group.MapPut("/", async (CustomerDisplayConfigRequest r, DataDirectory data, OpContextFactory f, PosDbContext db, CancellationToken ct) =>
        {
            var ctx = await f.CreateAsync("customer-display.config", false, ct);
            ctx.Require(Permission.ManageSettings);
            await Gate.WaitAsync(ct);
            try
            {
                var (media, _) = await CustomerDisplayStore.LoadAsync(db, data.Path, track: true, ct);

                // Sıra (logo dahil değil). Bilinmeyen/eksik Id'ler sona, eskiden geldiği gibi.
                var rank = r.Order.Select((id, i) => (id, i)).GroupBy(x => x.id).ToDictionary(x => x.Key, x => x.First().i);
                // Logo sorts first at -1 and ids missing from the request sort last at
                // int.MaxValue. OrderBy is stable, so those keep their loaded order. With
                // duplicates, the first index wins: Order [b, a, b] gives rank {b:0, a:1}.
                var ordered = media.OrderBy(m => m.IsLogo ? -1 : rank.GetValueOrDefault(m.Id, int.MaxValue)).ToList();
                var idx = 0;
                // Renumbers non-logo items contiguously from 0 and pins the logo at -1. For
                // example, media [logo, a, b, c] with Order [c, a] ends as logo -1, c 0, a 1, b 2.
                foreach (var m in ordered) m.MoveTo(m.IsLogo ? -1 : idx++);

                var cfg = await CustomerDisplayStore.GetOrAddConfigAsync(db, ct);
                // Duration is forced into 3..120 seconds, so 1 becomes 3 and 500 becomes 120.
                cfg.SetImageSeconds(Math.Clamp(r.ImageSeconds, 3, 120));

                db.AddSecurityEvent("musteri-ekrani.ayar", "CustomerDisplay", "-", new { cfg.ImageSeconds, MediaCount = ordered.Count });
                await db.SaveChangesAsync(ct);

                var businessName = await db.Settings.AsNoTracking().Select(s => s.RestaurantName).FirstOrDefaultAsync(ct);
                return ToDto(ordered, cfg.ImageSeconds, businessName);
            }
            finally { Gate.Release(); }
        })
        .RequirePermission(Permission.ManageSettings)
        .WithSummary("Sıra ve görsel başı süre (ManageSettings).");

        group.MapPost("/media", async (
            HttpContext http,
            CustomerDisplayMediaKind kind,
            string fileName,
            DataDirectory data,
            OpContextFactory f,
            PosDbContext db,
            CancellationToken ct) =>
        {
            var ctx = await f.CreateAsync("customer-display.media-add", false, ct);
            ctx.Require(Permission.ManageSettings);

            // Limits are 5,242,880 bytes for images, 52,428,800 for video and 2,097,152 for a
            // logo.
            var max = MaxBytes(kind);

            // Kestrel'in genel gövde sınırı küçük; medya için bu isteğin sınırını açıyoruz,
            // ama tavanı asla sınırsız bırakmıyoruz — kesin denetim aşağıda.
            if (http.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } lim)
                lim.MaxRequestBodySize = max + 1;

            // Rejects early when the declared Content-Length already exceeds the limit. A missing
            // or false header is still caught after copying.
            if (http.Request.ContentLength is { } announced && announced > max)
                throw TooLarge(kind);

            await using var ms = new MemoryStream();
            await http.Request.Body.CopyToAsync(ms, ct);
            if (ms.Length > max) throw TooLarge(kind);
            // Any body under 16 bytes is rejected here, so Sniff's own length checks of 3, 8 and
            // 12 bytes always have enough data.
            if (ms.Length < 16) throw new DomainException("import_file_invalid", "dosya boş.");

            var bytes = ms.ToArray();
            if (Sniff(bytes, kind) is not (var contentType, var ext))
            {
                var msg = kind switch
                {
                    CustomerDisplayMediaKind.Video => "Video MP4 (H.264) olmalı. MOV, AVI, MKV gibi biçimler desteklenmez.",
                    CustomerDisplayMediaKind.Logo => "Logo PNG olmalı (şeffaf arka plan önerilir). Kasa programı JPG/WEBP logoyu yüklerken PNG'ye çevirir.",
                    _ => "Görsel JPG ya da PNG olmalı. WEBP, BMP, GIF, HEIC gibi biçimleri kasa programı yüklerken JPG/PNG'ye çevirir; sunucuya doğrudan gönderilemez.",
                };
                throw new DomainException("import_file_invalid", msg);
            }

            await Gate.WaitAsync(ct);
            try
            {
                var (media, seconds) = await CustomerDisplayStore.LoadAsync(db, data.Path, track: true, ct);

                // Yalnızca foto+video sayısı sınırlanır; logo ayrı bir alan.
                if (kind != CustomerDisplayMediaKind.Logo &&
                    media.Count(m => !m.IsLogo) >= 30)
                    throw new DomainException("import_file_invalid", "En çok 30 görsel/video eklenebilir.");

                var id = Guid.NewGuid();
                // The disk name is the GUID in N format plus the sniffed extension. The client's
                // file name is used only as the display name.
                var stored = id.ToString("N") + ext;
                var dir = CustomerDisplayStore.MediaDirectory(data.Path);
                Directory.CreateDirectory(dir);
                // The file is written before the database save; the catch below removes it again
                // if anything up to and including the save throws.
                await File.WriteAllBytesAsync(Path.Combine(dir, stored), bytes, ct);

                try
                {
                    var replaced = new List<CustomerDisplayMedia>();
                    if (kind == CustomerDisplayMediaKind.Logo)
                    {
                        // A new logo replaces every existing logo row. Their files are deleted
                        // only after the save succeeds, so a failed upload leaves the old logo
                        // intact.
                        replaced = media.Where(m => m.IsLogo).ToList();
                        db.CustomerDisplayMedia.RemoveRange(replaced);
                        media.RemoveAll(replaced.Contains);
                    }

                    // Non-logo items go after the current highest SortOrder: orders 0, 1 and 4
                    // give 5, and an empty list gives 0.
                    var order = kind == CustomerDisplayMediaKind.Logo ? -1 : media.Where(m => !m.IsLogo).Select(m => m.SortOrder + 1).DefaultIfEmpty(0).Max();
                    var entry = new CustomerDisplayMedia(id, (int)kind, CleanName(fileName, ext), contentType,
                        bytes.Length, stored, CustomerDisplayStore.Sha256Hex(bytes), order, DateTimeOffset.UtcNow);
                    db.CustomerDisplayMedia.Add(entry);
                    media.Add(entry);

                    // Re-sorts so the logo at -1 comes first and the new entry follows the
                    // existing ones, matching the order ToDto numbers.
                    media = [.. media.OrderBy(x => x.SortOrder).ThenBy(x => x.CreatedAt)];
                    db.AddSecurityEvent("musteri-ekrani.medya-ekle", "CustomerDisplay", id.ToString(), new { Kind = kind.ToString(), Size = bytes.Length });
                    await db.SaveChangesAsync(ct);

                    foreach (var old in replaced) TryDelete(dir, old.StoredName);
                }
                catch
                {
                    TryDelete(dir, stored);
                    throw;
                }

                var businessName = await db.Settings.AsNoTracking().Select(s => s.RestaurantName).FirstOrDefaultAsync(ct);
                return ToDto(media, seconds, businessName);
            }
            finally { Gate.Release(); }
        })
        .RequirePermission(Permission.ManageSettings)
        .RequireRateLimiting("auth")
        .WithSummary("Medya yükle (application/octet-stream): görsel JPG/PNG ≤ 5 MB, video MP4 ≤ 50 MB, logo PNG ≤ 2 MB.");

        group.MapDelete("/media/{id:guid}", async (Guid id, DataDirectory data, OpContextFactory f, PosDbContext db, CancellationToken ct) =>
        {
            var ctx = await f.CreateAsync("customer-display.media-remove", false, ct);
            ctx.Require(Permission.ManageSettings);
            await Gate.WaitAsync(ct);
            try
            {
                var (media, _) = await CustomerDisplayStore.LoadAsync(db, data.Path, track: true, ct);
                var item = media.FirstOrDefault(m => m.Id == id) ?? throw new NotFoundException("Medya", id);
                db.CustomerDisplayMedia.Remove(item);

                db.AddSecurityEvent("musteri-ekrani.medya-sil", "CustomerDisplay", id.ToString(), null);
                // The row is removed and saved before the file is deleted; a failed save therefore
                // leaves both the row and the file.
                await db.SaveChangesAsync(ct);

                TryDelete(CustomerDisplayStore.MediaDirectory(data.Path), item.StoredName);
                return Results.NoContent();
            }
            finally { Gate.Release(); }
        })
        .RequirePermission(Permission.ManageSettings);

        group.MapGet("/media/{id:guid}", async (Guid id, DataDirectory data, PosDbContext db, HttpContext http, CancellationToken ct) =>
        {
            await CustomerDisplayStore.EnsureImportedAsync(db, data.Path, ct);
            var m = await db.CustomerDisplayMedia.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
            if (m is null) return Results.NotFound();
            // Path.GetFileName drops any directory part of StoredName, so the path stays inside
            // the media folder.
            var file = Path.Combine(data.Path, Folder, Path.GetFileName(m.StoredName));
            if (!File.Exists(file)) return Results.NotFound();
            // Lets the client cache the file privately for 86,400 seconds, one day. Range
            // processing allows partial requests, such as seeking in video.
            http.Response.Headers.CacheControl = "private, max-age=86400";
            return Results.File(file, m.ContentType, enableRangeProcessing: true);
        })
        .WithSummary("Medya dosyası (oturumlu kasalar; ek kasalar buradan indirir).");
    }

    /// <summary>
    /// Static, so it is shared by every request in the process; it holds one holder at a time and
    /// is always released in a finally block.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private static long MaxBytes(CustomerDisplayMediaKind kind) => kind switch
    {
        CustomerDisplayMediaKind.Video => 50L << 20,
        CustomerDisplayMediaKind.Logo => 2L << 20,
        _ => 5L << 20,
    };

    private static DomainException TooLarge(CustomerDisplayMediaKind kind) => new("import_file_invalid",
        kind switch { CustomerDisplayMediaKind.Video => "Video en çok 50 MB olabilir.", CustomerDisplayMediaKind.Logo => "Logo en çok 2 MB olabilir.", _ => "Görsel en çok 5 MB olabilir." });

    /// Gövde, bildirilen biçimle gerçekten sınırlı olmalı. İstemcinin bildirdiği içerik türüne güvenmek
    /// keyfi bir dosyayı veya MP4 olarak görünen HTML/SVG'yi içeri alırdı; sihir dizgisine bakıyoruz.
    internal static (string ContentType, string Ext)? Sniff(byte[] b, CustomerDisplayMediaKind kind)
    {
        // PNG tests four signature bytes but requires eight; MP4 is recognised by the 'ftyp'
        // marker at offsets 4 to 7. A JPEG passes only as Image, and a Logo accepts PNG only.
        var png = b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47;
        var jpeg = b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF;
        var mp4 = b.Length >= 12 && b[4] == 'f' && b[5] == 't' && b[6] == 'y' && b[7] == 'p';
        return kind switch
        {
            CustomerDisplayMediaKind.Image when png => ("image/png", ".png"),
            CustomerDisplayMediaKind.Image when jpeg => ("image/jpeg", ".jpg"),
            CustomerDisplayMediaKind.Video when mp4 => ("video/mp4", ".mp4"),
            CustomerDisplayMediaKind.Logo when png => ("image/png", ".png"),
            _ => null,
        };
    }

    private static string CleanName(string name, string ext)
    {
        // Strips any path from the client name and trims it; a null or blank name becomes "medya"
        // plus the extension, and anything longer is cut to 80 characters.
        var n = Path.GetFileName(name ?? "").Trim();
        if (n.Length == 0) n = "medya" + ext;
        return n.Length > 80 ? n[..80] : n;
    }

    private static void TryDelete(string dir, string stored)
    {
        // Only IO and access errors are swallowed, so a failed delete can leave an orphaned file
        // without failing the request.
        try { File.Delete(Path.Combine(dir, Path.GetFileName(stored))); }
        catch (IOException) { } // yetim dosya kalabilir.
        catch (UnauthorizedAccessException) { }
    }

    private static CustomerDisplayConfigDto ToDto(IReadOnlyList<CustomerDisplayMedia> media, int imageSeconds, string? businessName)
    {
        var order = 0;
        // Display order is 1-based for non-logo items and 0 for the logo, taken from the list
        // order: [logo, a, b] yields 0, 1, 2.
        return new CustomerDisplayConfigDto([.. media.Select(m => new CustomerDisplayMediaDto(m.Id, (CustomerDisplayMediaKind)m.Kind, m.FileName, m.ContentType, m.SizeBytes, m.IsLogo ? 0 : ++order))], imageSeconds, businessName);
    }
}
