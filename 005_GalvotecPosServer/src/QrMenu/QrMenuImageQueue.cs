/*
 * Pushes locally stored QR menu images (logo, product and category images) to the cloud and keeps
 * a queue of cloud image ids to delete. UploadPendingAsync walks each Pending image and calls
 * UploadOneAsync to check and upload the full image plus an optional thumbnail. It then re-reads
 * the record and stores the outcome only if the image hash still matches; otherwise the new ids
 * are queued for deletion. The delete queue is the repository state's PendingDeletes:
 * EnqueueDeleteAsync fills it and DeletePendingAsync drains it.
 */
using Galvotec.Pos.Contracts.QrMenu;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.QrMenu;

/// <summary>
/// Obraz QR menu offline-first: każdy obraz wgrywany najpierw lokalnie (ta funkcja),
/// potem kolejkowany do chmury — bez obrazu menu żyje, a obraz dokleja się w następnym
/// cyklu gdy chmura odzyska łączność.
/// </summary>
public sealed class QrMenuImageQueue
{
    private readonly IQrMenuRepository _repo;
    private readonly IQrMenuCloudClient _cloud;
    private readonly QrMenuImageFiles _files;
    private readonly IQrThumbnailSource _thumbs;
    private readonly ILogger<QrMenuImageQueue> _log;

    public QrMenuImageQueue(
        IQrMenuRepository repo,
        IQrMenuCloudClient cloud,
        QrMenuImageFiles files,
        IQrThumbnailSource thumbs,
        ILogger<QrMenuImageQueue> log)
    {
        _repo = repo; _cloud = cloud; _files = files; _thumbs = thumbs; _log = log;
    }

    /// <summary>Przesyła do chmury każdy obraz czekający w stanie Pending; zwraca liczbę
    /// wgranych obrazów. Trwałe odrzucenie jednego obrazu zostawia go w stanie Failed.</summary>
    public async Task<int> UploadPendingAsync(CancellationToken ct)
    {
        var uploaded = 0;
        var cfg = await _repo.GetSettingsAsync(ct);
        // Only Pending images are uploaded. Failed and Uploaded images are skipped, so a Failed
        // image is not retried by this method.
        if (cfg.Logo is { State: QrMenuImageState.Pending })
        {
            var result = await UploadOneAsync(QrMenuImageFiles.LogoTarget, cfg.Logo, null, ct);
            // Re-read after the upload because the logo may have been replaced or removed
            // meanwhile; matching Sha256 decides whether the result still belongs to the stored
            // logo.
            var fresh = await _repo.GetSettingsAsync(ct);
            if (fresh.Logo?.Sha256 == cfg.Logo.Sha256)
                await _repo.SaveSettingsAsync(fresh with { Logo = ApplyResult(fresh.Logo, result) }, ct);
            else
                await ReleaseUploadedAsync(result, ct); // usunięto w trakcie — zwolnij to wgrane
            // Counted whenever the upload itself succeeded, even when the hash no longer matched
            // and the ids were only queued for deletion.
            if (result.Uploaded is not null) uploaded++;
        }

        foreach (var (id, product) in await _repo.GetProductsAsync(ct))
        {
            if (product.Image is not { State: QrMenuImageState.Pending } image) continue;
            var pid = id;
            // The thumbnail callback runs only after the full image has uploaded. Products take
            // their thumbnail from the thumbnail source, categories from a local file.
            var result = await UploadOneAsync(QrMenuImageFiles.Target(id), image,
                () => _thumbs.Get(pid), ct);
            var fresh = await _repo.GetProductAsync(id, ct);
            if (fresh.Image?.Sha256 == image.Sha256)
                await _repo.SaveProductAsync(id, fresh with { Image = ApplyResult(fresh.Image, result) }, ct);
            else
                await ReleaseUploadedAsync(result, ct); // usunięto w trakcie (delete wyprzedził upload) — zwolnij
            if (result.Uploaded is not null) uploaded++;
        }

        foreach (var (id, category) in await _repo.GetCategoriesAsync(ct))
        {
            if (category.Image is not { State: QrMenuImageState.Pending } image) continue;
            var cid = id;
            var result = await UploadOneAsync(QrMenuImageFiles.CategoryTarget(id), image,
                () => _files.Read(QrMenuImageFiles.CategoryThumbTarget(cid)), ct);
            var fresh = await _repo.GetCategoryAsync(id, ct);
            if (fresh.Image?.Sha256 == image.Sha256)
                await _repo.SaveCategoryAsync(id, fresh with { Image = ApplyResult(fresh.Image, result) }, ct);
            else
                await ReleaseUploadedAsync(result, ct);
            if (result.Uploaded is not null) uploaded++;
        }

        return uploaded;
    }

    /// <summary>Usuwa w chmurze obrazy osieroconych wpisów. Miękkie: odrzucenie inne niż
    /// przejściowe traktowane jak sukces, żeby wpis nie zawisł w kolejce na zawsze.</summary>
    public async Task DeletePendingAsync(CancellationToken ct)
    {
        var state = await _repo.GetStateAsync(ct);
        // An empty queue returns before any state write.
        if (state.PendingDeletes.Count == 0) return;
        var done = new List<string>();
        foreach (var id in state.PendingDeletes)
        {
            try
            {
                await _cloud.DeleteImageAsync(id, ct);
                done.Add(id);
            }
            catch (QrMenuCloudException tx) when (tx.Transient)
            {
                // A transient error stops the whole loop, so the remaining ids stay queued for the
                // next cycle. Ids handled before it are still removed below.
                break; // brak łączności — ponowimy przy następnym cyklu
            }
            catch (QrMenuCloudException ex)
            {
                _log.LogWarning("Usunięcie obrazu QR menu w chmurze odrzucone ({Code}) — zdejmowane z kolejki.",
                    id, ex.Code);
                done.Add(id);
            }
        }
        // State is reloaded so that ids queued during the loop are kept, and Except drops only
        // processed ids. Example: queue [a, b], a deleted, c queued meanwhile gives [b, c].
        var fresh = await _repo.GetStateAsync(ct);
        await _repo.SaveStateAsync(fresh with { PendingDeletes = fresh.PendingDeletes.Except(done).ToList() }, ct);
    }

    /// <summary>Kolejkuje usunięcie obrazu w chmurze.</summary>
    public async Task EnqueueDeleteAsync(string? cloudId, CancellationToken ct)
    {
        // A null or empty id, such as a missing thumbnail id, queues nothing.
        if (string.IsNullOrEmpty(cloudId)) return;
        var state = await _repo.GetStateAsync(ct);
        // An id already in the queue is not added twice.
        if (state.PendingDeletes.Contains(cloudId)) return;
        await _repo.SaveStateAsync(state with { PendingDeletes = [.. state.PendingDeletes, cloudId] }, ct);
    }

    /// <summary>
    /// Queues both the full image and its thumbnail. Either id may be null, and the overload above
    /// ignores it.
    /// </summary>
    public async Task EnqueueDeleteAsync(QrImageRef? image, CancellationToken ct)
    {
        await EnqueueDeleteAsync(image?.CloudId, ct);
        await EnqueueDeleteAsync(image?.ThumbCloudId, ct);
    }

    /// <summary>Liczba obrazów czekających na przesłanie (Pending).</summary>
    public async Task<int> CountPendingAsync(CancellationToken ct)
    {
        var cfg = await _repo.GetSettingsAsync(ct);
        // Uses the same three sources and the same Pending test as UploadPendingAsync, so the
        // count matches what one upload cycle would try.
        var n = (cfg.Logo?.State == QrMenuImageState.Pending ? 1 : 0)
            + (await _repo.GetProductsAsync(ct)).Values.Count(m => m.Image?.State == QrMenuImageState.Pending)
            + (await _repo.GetCategoriesAsync(ct)).Values.Count(m => m.Image?.State == QrMenuImageState.Pending);
        return n;
    }

    /// <summary>
    /// Called when an upload finished but the record changed meanwhile. Both the image id and the
    /// thumbnail id are queued; null ids are ignored.
    /// </summary>
    private async Task ReleaseUploadedAsync(UploadOutcome result, CancellationToken ct)
    {
        await EnqueueDeleteAsync(result.Uploaded?.Id, ct);
        await EnqueueDeleteAsync(result.ThumbId, ct);
    }

    private async Task<UploadOutcome> UploadOneAsync(
        string target, QrImageRef image, Func<(byte[] Bytes, string ContentType)?>? thumbSource, CancellationToken ct)
    {
        var src = _files.Read(target);
        // A missing local file gives a failed outcome rather than an exception, and ApplyResult
        // then marks the image Failed.
        if (src is null) return new UploadOutcome(null, null, "Brak pliku obrazu na POS.");
        // The sanitizer's checked bytes and content type, not the raw file, are what get uploaded.
        var check = QrImageSanitizer.Check(src.Value.Bytes, src.Value.ContentType, 307200, 1600);
        if (!check.Ok) return new UploadOutcome(null, null, "Obraz odrzucony: " + check.Error + ".");
        QrMenuImageResult uploaded;
        try
        {
            // Only permanent rejections are caught here. Any other QrMenuCloudException escapes
            // UploadPendingAsync, and the image stays Pending.
            uploaded = await _cloud.UploadImageAsync(check.Bytes!, check.ContentType!, ct);
            _log.LogInformation("QR menu: obraz {Target} wgrany do chmury ({Id}, {Bytes} B).",
                target, uploaded.Id, uploaded.SizeBytes);
        }
        catch (QrMenuCloudException ex) when (IsPermanent(ex))
        {
            _log.LogWarning("QR menu: chmura odrzuciła obraz {Target} ({Code}: {Message}).",
                target, ex.Code, ex.Message);
            return new UploadOutcome(null, null, ex.Message);
        }

        // Miniatura — jej porażka nie unieważnia pełnego obrazu.
        string? thumbId = null;
        // A thumbnail is tried only when a callback is given and it returns data. A thumbnail that
        // fails the check is skipped without error.
        var thumbSrc = thumbSource?.Invoke();
        if (thumbSrc is not null)
        {
            var thumbCheck = QrImageSanitizer.Check(thumbSrc.Value.Bytes, thumbSrc.Value.ContentType, 307200, 1600);
            if (thumbCheck.Ok)
            {
                try
                {
                    var thumbUp = await _cloud.UploadImageAsync(thumbCheck.Bytes!, thumbCheck.ContentType!, ct);
                    thumbId = thumbUp.Id;
                }
                catch (QrMenuCloudException ex) when (IsPermanent(ex))
                {
                    _log.LogInformation("QR menu: miniatura obrazu {Target} odrzucona ({Code}) — publikuję bez niej.",
                        target, ex.Code);
                }
            }
        }
        return new UploadOutcome(uploaded, thumbId, null);
    }

    /// <summary>
    /// Only these four HTTP statuses count as a permanent rejection. Any other status lets the
    /// exception propagate to the caller.
    /// </summary>
    private static bool IsPermanent(QrMenuCloudException ex) => ex.Status
        is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.RequestEntityTooLarge
        or System.Net.HttpStatusCode.UnsupportedMediaType or System.Net.HttpStatusCode.UnprocessableEntity;

    /// <summary>
    /// On success, the cloud id, URL and thumbnail id are set and Error is cleared. On failure,
    /// Attempts is incremented and the error stored; for example, Attempts 2 becomes 3 with State
    /// Failed.
    /// </summary>
    private static QrImageRef ApplyResult(QrImageRef image, UploadOutcome r) =>
        r.Uploaded is { } u
            ? image with { State = QrMenuImageState.Uploaded, CloudId = u.Id, CloudUrl = u.Url,
                ThumbCloudId = r.ThumbId, Error = null }
            : image with { Attempts = image.Attempts + 1, Error = r.Error, State = QrMenuImageState.Failed };

    /// <summary>
    /// Uploaded is null on failure, with Error giving the reason. ThumbId is null when no thumbnail
    /// was uploaded.
    /// </summary>
    private sealed record UploadOutcome(QrMenuImageResult? Uploaded, string? ThumbId, string? Error);
}
