/*
 * Keeps one image per menu category for the QR menu, storing the files on disk and the metadata
 * through QrMenuMetaStore instead of a category column. ListAsync joins the menu snapshot's active
 * categories with that metadata and with active product counts. SetImageAsync and RemoveImageAsync
 * both require ManageMenu, change the large image and thumbnail files, queue a delete for the
 * previous image reference, save the metadata and then raise the change signal. Uploads are
 * decoded from base64 and checked by a shared helper that turns sanitizer failures into
 * field-keyed validation errors.
 */
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.QrMenu;

/// <summary>
/// QR menü kategori görseli. Tablo yok, dosya + JSON.
/// Ürün görseliyle aynı boru: sanitizer, atomik kaydet,
/// outbox kuyruğu (Delete). MenuManage ile değiştirilir.
/// Liste: <see cref="MenuService" /> kategorileri.
/// </summary>
public sealed class QrMenuCategoryService
{
    /// <summary>
    /// Check compares maxBytes against this value to choose the thumbnail error text, so the
    /// large-image limit (307200) must stay different from it.
    /// </summary>
    public const int ThumbMaxBytes = 65536;

    private readonly PosDbContext _db;
    private readonly OpContextFactory _ops;
    private readonly MenuService _menu;
    private readonly QrMenuImageFiles _files;
    private readonly QrMenuImageQueue _queue;
    private readonly QrMenuSignal _signal;

    public QrMenuCategoryService(PosDbContext db, OpContextFactory ops, MenuService menu,
        QrMenuImageFiles files, QrMenuImageQueue queue, QrMenuSignal signal)
    {
        _db = db;
        _ops = ops;
        _menu = menu;
        _files = files;
        _queue = queue;
        _signal = signal;
    }

    /// <summary>Aktif kategoriler — QR menü sırasında, görsel durumu + aktif ürün sayısıyla.</summary>
    public async Task<IReadOnlyList<QrMenuCategoryDto>> ListAsync(CancellationToken ct)
    {
        var snapshot = (await _menu.GetSnapshotAsync(ct)).Snapshot;
        var metas = await QrMenuMetaStore.GetCategoriesAsync(_db, ct);
        // Only active products are counted, so a category with none is missing from the dictionary
        // and GetValueOrDefault yields 0.
        var counts = snapshot.Products
            .Where(p => p.IsActive)
            .GroupBy(p => p.CategoryId)
            .ToDictionary(g => g.Key, g => g.Count());

        return snapshot.Categories
            .Where(c => c.IsActive)
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .Select(c => metas.TryGetValue(c.Id, out var meta)
                ? Dto(c.Id, c.Name, c.SortOrder, counts.GetValueOrDefault(c.Id), meta)
                : Dto(c.Id, c.Name, c.SortOrder, counts.GetValueOrDefault(c.Id), QrCategoryMeta.Empty))
            .ToList();
    }

    public async Task<QrMenuCategoryDto> SetImageAsync(Guid id, QrMenuCategoryImageRequest r, CancellationToken ct)
    {
        var ctx = await _ops.CreateAsync("Cashier", false, ct);
        ctx.Require(Permission.ManageMenu);

        // A missing id throws NotFoundException before any file is touched; the row is read only
        // for the name and sort order in the returned DTO.
        var cat = await _db.Categories.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotFoundException("Kategori", id);

        // Both images are validated before anything is written, so a bad thumbnail leaves the
        // existing files intact; a thumbnail with no type of its own uses the large image's
        // content type.
        var big = Check(r.Base64, r.ContentType, 307200, nameof(r.Base64));
        var thumb = string.IsNullOrEmpty(r.ThumbBase64)
            ? null
            : Check(r.ThumbBase64!, r.ThumbContentType ?? r.ContentType, ThumbMaxBytes, nameof(r.ThumbBase64));

        // Read before saving, so the reference queued for deletion below is the image being
        // replaced.
        var current = await QrMenuMetaStore.GetCategoryAsync(_db, id, ct);

        await _files.SaveAsync(QrMenuImageFiles.CategoryTarget(id), big.ContentType, big.Bytes, ct);
        // The old thumbnail is always removed, so an upload without a thumbnail cannot leave a
        // stale one beside the new large image.
        _files.Delete(QrMenuImageFiles.CategoryThumbTarget(id));
        if (thumb is not null)
            await _files.SaveAsync(QrMenuImageFiles.CategoryThumbTarget(id), thumb.ContentType, thumb.Bytes, ct);
        await _queue.EnqueueDeleteAsync(current.Image, ct);

        // The new reference starts in Pending with the hash of the large image only; the cloud
        // URL and error stay unset until the queue fills them in.
        var meta = current with
        {
            Image = new QrImageRef
            {
                Sha256 = QrMenuRoutes.Sha256Hex(big.Bytes),
                ContentType = big.ContentType,
                State = QrMenuImageState.Pending,
            },
        };
        await QrMenuMetaStore.SaveCategoryAsync(_db, id, meta, ctx.Now, ctx.UserName, ct);
        _signal.Changed();

        // Counted from the database rather than from the snapshot ListAsync uses.
        var products = await _db.Products
            .CountAsync(p => p.CategoryId == id && p.IsActive, ct);

        return Dto(id, cat.Name, cat.SortOrder, products, meta);
    }

    public async Task RemoveImageAsync(Guid id, CancellationToken ct)
    {
        var ctx = await _ops.CreateAsync("Cashier", false, ct);
        ctx.Require(Permission.ManageMenu);

        var current = await QrMenuMetaStore.GetCategoryAsync(_db, id, ct);
        // With no recorded image this returns without touching files, the queue or the signal.
        if (current.Image is null) return;

        _files.Delete(QrMenuImageFiles.CategoryTarget(id));
        _files.Delete(QrMenuImageFiles.CategoryThumbTarget(id));
        await _queue.EnqueueDeleteAsync(current.Image, ct);
        await QrMenuMetaStore.SaveCategoryAsync(_db, id, current with { Image = null }, ctx.Now, ctx.UserName, ct);
        _signal.Changed();
    }

    /// <summary>
    /// Only the large image is served here; the thumbnail target is not read.
    /// </summary>
    public (byte[] Bytes, string ContentType)? GetImage(Guid id) => _files.Read(QrMenuImageFiles.CategoryTarget(id));

    /// <summary>
    /// A category without an image reference reports State None, with no URL and no error.
    /// </summary>
    private static QrMenuCategoryDto Dto(Guid id, string name, int sort, int productCount, QrCategoryMeta m)
        => new(id, name, sort, productCount, m.Image?.State ?? QrMenuImageState.None,
            m.Image?.CloudUrl, m.Image?.Error);

    private static QrImageCheck Check(string base64, string contentType, int maxBytes, string field)
    {
        byte[] raw;
        // A malformed base64 string becomes a validation error under the given field name instead
        // of a FormatException.
        try { raw = Convert.FromBase64String(base64); }
        catch (FormatException) { throw new RequestValidationException(new() { [field] = new[] { "Geçerli bir resim gönderin." } }); }

        // The 1600 passed here matches the maximum named in the TooManyPixels message.
        var img = QrImageSanitizer.Check(raw, contentType, maxBytes, 1600);
        if (!img.Ok)
        {
            // For example, TooLarge gives 65536 / 1024 = 64 KB for the thumbnail and 307200 / 1024
            // = 300 KB for the large image; unlisted errors fall to the format message.
            var msg = img.Error switch
            {
                QrImageError.TooLarge => maxBytes == ThumbMaxBytes ? $"Küçük görsel {ThumbMaxBytes / 1024} KB'ı geçemez." : $"Görsel {307200 / 1024} KB'ı geçemez.",
                QrImageError.Empty => "Resim boş.",
                QrImageError.TooManyPixels => "Görsel en az 80x80, en fazla 1600px olmalı.",
                _ => "Görsel formatı uygun değil. JPEG, PNG veya WEBP yükleyin.",
            };
            throw new RequestValidationException(new() { [field] = new[] { msg } });
        }

        return img;
    }
}
