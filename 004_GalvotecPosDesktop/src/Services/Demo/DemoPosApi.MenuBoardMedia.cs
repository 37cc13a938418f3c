using System.Globalization;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Domain;
using DemoKalem = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoOrderLine;
using DemoSiparis = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoOrder;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    public Task<MenuBoardPlaylistDto> SaveMenuBoardPlaylistAsync(MenuBoardPlaylistDto p, CancellationToken ct = default) => Run(() =>
    {
        if (p.Scenes.Count == 0) throw Refusal(AdminStrings.MenuBoardScenesRequired);
        foreach (var s in p.Scenes)
        {
            if (s.Kind == SceneKind.Featured && s.ProductId is null)
                throw Refusal(AdminStrings.MenuBoardSceneProductMissing);
            // Only image and video scenes need existing media. Other kinds are not checked against
            // the media list.
            if (s.Kind is SceneKind.Image or SceneKind.Video && _boardMedia.All(x => x.Id != s.MediaId))
                throw Refusal(AdminStrings.MenuBoardSceneMediaMissing);
        }
        var saved = p with
        {
            Name = string.IsNullOrWhiteSpace(p.Name) ? AdminStrings.PlaylistDefaultName : p.Name.Trim(),
            UpdatedAt = MenuBoardNow(),
            Scenes = p.Scenes.Select(s => s with
            {
                Id = s.Id == Guid.Empty ? Guid.NewGuid() : s.Id,
                DurationSeconds = Math.Clamp(s.DurationSeconds, 5, 60),
            }).ToList(),
        };
        var ix = _boardPlaylists.FindIndex(x => x.Id == p.Id);
        // This is an upsert by id. An unknown id appends, and a known id replaces in place and
        // keeps its position.
        if (ix < 0) _boardPlaylists.Add(saved); else _boardPlaylists[ix] = saved;
        return saved;
    });

    public Task DeleteMenuBoardPlaylistAsync(Guid id, CancellationToken ct = default) => Run(() =>
    {
        // A playlist still referenced by a screen, group or schedule, as default or rule, cannot
        // be deleted. Each case returns 409 with its own reason.
        if (_boardScreens.Any(s => s.PlaylistId == id))
            throw Refusal(AdminStrings.MenuBoardPlaylistInUse, AdminStrings.MenuBoardPlaylistUsedByScreen, HttpStatusCode.Conflict);
        if (_boardGroups.Any(g => g.PlaylistId == id))
            throw Refusal(AdminStrings.MenuBoardPlaylistInUse, AdminStrings.MenuBoardPlaylistUsedByGroup, HttpStatusCode.Conflict);
        if (_boardSchedules.Any(s => s.DefaultPlaylistId == id || s.Rules.Any(r => r.PlaylistId == id)))
            throw Refusal(AdminStrings.MenuBoardPlaylistInUse, AdminStrings.MenuBoardPlaylistUsedBySchedule, HttpStatusCode.Conflict);
        _boardPlaylists.RemoveAll(p => p.Id == id);
        return true;
    });

    public Task<MenuBoardScheduleDto> SaveMenuBoardScheduleAsync(MenuBoardScheduleDto s, CancellationToken ct = default) => Run(() =>
    {
        foreach (var r in s.Rules)
        {
            // Each rule must point to a playlist that exists at save time.
            if (_boardPlaylists.All(p => p.Id != r.PlaylistId)) throw Refusal(AdminStrings.MenuBoardRulePlaylistMissing);
            // Null Days is allowed. Only an explicitly empty set is rejected.
            if (r.Days is { Count: 0 }) throw Refusal(AdminStrings.MenuBoardRuleDaysInvalid);
            // Every rule kind except Weekdays needs both From and To, with From no later than To.
            // A single-day range where From equals To is valid.
            if (r.Kind != ScheduleRuleKind.Weekly && !(r.From is { } from && r.To is { } to && from <= to))
                throw Refusal(AdminStrings.MenuBoardRuleDateRangeInvalid);
        }
        var saved = s with
        {
            UpdatedAt = MenuBoardNow(),
            Name = string.IsNullOrWhiteSpace(s.Name) ? AdminStrings.ScheduleDefaultName : s.Name.Trim(),
            Rules = s.Rules.Select(r => r with { Days = MenuBoardRules.NormalizeDays(r.Days) }).ToList(),
        };
        var ix = _boardSchedules.FindIndex(x => x.Id == s.Id);
        if (ix < 0) _boardSchedules.Add(saved); else _boardSchedules[ix] = saved;
        return saved;
    });

    public Task DeleteMenuBoardScheduleAsync(Guid id, CancellationToken ct = default) => Run(() =>
    {
        if (_boardScreens.Any(s => s.ScheduleId == id))
            throw Refusal(AdminStrings.MenuBoardPlaylistInUse, AdminStrings.MenuBoardScheduleUsedByScreen, HttpStatusCode.Conflict);
        if (_boardGroups.Any(g => g.ScheduleId == id))
            throw Refusal(AdminStrings.MenuBoardPlaylistInUse, AdminStrings.MenuBoardScheduleUsedByGroup, HttpStatusCode.Conflict);
        _boardSchedules.RemoveAll(s => s.Id == id);
        return true;
    });

    public Task<MenuBoardMediaDto> UploadMenuBoardMediaAsync(
        byte[] bytes, string fileName, string contentType, CancellationToken ct = default) => Run(() =>
    {
        if (bytes is null || bytes.Length == 0) throw Refusal(AdminStrings.MenuBoardMediaMissing);
        // The MIME type comes from the file's bytes, never from the caller's contentType. Both the
        // stored ContentType and the file extension follow it.
        var stepMime = MenuBoardImageLimits.DemoMimeFromBytes(bytes);
        // If the bytes cannot be decoded, DemoImageSize returns 1920×1080. Such a file then clears
        // the 320×240 minimum below, and only the type check can reject it.
        var (w, h) = DemoImageSize(bytes, false);
        if (!MenuBoardImageLimits.Passes(stepMime, bytes.Length, w, h))
            throw Refusal(AdminStrings.MenuBoardMediaBadType);
        // The 100 MiB cap is 100 × 1024 × 1024 = 104,857,600 bytes. It is checked after the type
        // check, so an oversized file of an unknown type fails as a bad type instead.
        if (bytes.LongLength > 100 * 1024 * 1024) throw Refusal(AdminStrings.MenuBoardMediaTooLarge);
        if (w < 320 || h < 240) throw Refusal(AdminStrings.MenuBoardImageSizeInvalid);
        var id = Guid.NewGuid().ToString("N");
        var saved = new MenuBoardMediaDto
        {
            Id = id,
            Name = string.IsNullOrWhiteSpace(fileName) ? AdminStrings.MenuBoardMediaDemoName : Path.GetFileName(fileName),
            Kind = MediaKind.Image,
            ContentType = stepMime!,
            Width = w,
            Height = h,
            SizeBytes = bytes.LongLength,
            DurationSeconds = null,
            CreatedAt = MenuBoardNow(),
            Url = AdminStrings.DemoMediaRelPrefix + id + DemoMenuBoardExtension(stepMime!),
        };
        // The bytes are kept under the same file name the URL ends with, so
        // GetMenuBoardMediaFileAsync can return them before falling back to a painted placeholder.
        _boardMediaFiles[DemoMenuBoardMediaFileName(id, stepMime!)] = bytes;
        _boardMedia.Add(saved);
        return saved;
    });

    /// <summary>Dosyadan video yükleme (bellek dostu); demoda yalnız dosya boyutu okunur.</summary>
    public Task<MenuBoardMediaDto> UploadMenuBoardFileAsync(
        string path, string fileName, string contentType, string? posterId, CancellationToken ct = default) => Run(() =>
    {
        long fsLen;
        try { fsLen = new FileInfo(path).Length; }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { throw Refusal(AdminStrings.MenuBoardUploadFailed); }
        // Only the file length is read here, so video content is never inspected. Anything over
        // 100 MiB is refused with 413.
        if (fsLen > 100 * 1024 * 1024) throw Refusal(AdminStrings.MenuBoardMediaTooLarge, "zaman asimi — desktop'taki Dio SendTimeout(2 dk) demoyla hizali", HttpStatusCode.RequestEntityTooLarge);
        // The poster is linked only if it exists and is an image. Otherwise it is silently dropped
        // and the poster fields stay null.
        var poster = posterId is null ? null : _boardMedia.FirstOrDefault(x => x.Id == posterId && x.Kind == MediaKind.Image);
        var id = Guid.NewGuid().ToString("N");
        var saved = new MenuBoardMediaDto
        {
            Id = id,
            Name = string.IsNullOrWhiteSpace(fileName) ? AdminStrings.MenuBoardMediaVideoKind : Path.GetFileName(fileName),
            Kind = MediaKind.Video,
            ContentType = "video/mp4",
            Width = 1920,
            Height = 1080,
            SizeBytes = fsLen,
            DurationSeconds = 10,
            CreatedAt = MenuBoardNow(),
            Url = AdminStrings.DemoMediaRelPrefix + id + ".mp4",
            PosterId = poster?.Id,
            PosterUrl = poster?.Url,
        };
        _boardMedia.Add(saved);
        return saved;
    });

    public Task<MenuBoardGroupDto> SaveMenuBoardGroupAsync(MenuBoardGroupDto g, CancellationToken ct = default) => Run(() =>
    {
        if (g.PlaylistId is not null && _boardPlaylists.All(p => p.Id != g.PlaylistId))
            throw Refusal(AdminStrings.MenuBoardOverridePlaylistMissing);
        if (g.ScheduleId is not null && _boardSchedules.All(x => x.Id != g.ScheduleId))
            throw Refusal(AdminStrings.MenuBoardOverrideScheduleMissing);
        // An expiry time makes sense only for a playlist override. ActiveUntil without a playlist
        // is refused.
#if false // MenuBoardGroupDto carries no ActiveUntil
        if (g.ActiveUntil is not null && g.PlaylistId is null)
            throw F(AdminStrings.MenuBoardOverrideActiveUntilNeedsPlaylist);
#endif

        // Replacing removes the old entry and appends the new one, so an edited group moves to the
        // end of the list.
        var ex = _boardGroups.FirstOrDefault(x => x.Id == g.Id);
        if (ex is not null) _boardGroups.Remove(ex);
        _boardGroups.Add(g);
        return g;
    });

    public Task DeleteMenuBoardGroupAsync(Guid id, CancellationToken ct = default) => Run(() =>
    {
        // The 409 message lists every screen still in the group, so they can be reassigned before
        // the delete is retried.
        if (_boardScreens.Any(x => x.GroupId == id))
        {
            throw Refusal(AdminStrings.TvConflictBody + "," + $"{AdminStrings.TvConflictListHeading}: " +
                string.Join(", ", _boardScreens.Where(x => x.GroupId == id).Select(x => $"{x.Name} ({AdminStrings.TvDeleteGroupListRow})")) + ".",
                httpStatus: HttpStatusCode.Conflict);
        }
        _boardGroups.RemoveAll(x => x.Id == id);
        return true;
    });

    public Task<byte[]?> GetMenuBoardMediaFileAsync(string file, CancellationToken ct = default) => Run(() =>
    {
        if (_boardMediaFiles.TryGetValue(file, out var ut)) return ut;
        // When no bytes are stored, such as for videos or posters, the file is matched by URL or
        // poster URL suffix. A placeholder JPEG is then drawn for it.
        var sahip = _boardMedia.FirstOrDefault(m =>
            (m.Url?.EndsWith(AdminStrings.DemoMediaRelSuffix + file, StringComparison.Ordinal) ?? false)
            || (m.PosterUrl?.EndsWith(AdminStrings.DemoMediaRelSuffix + file, StringComparison.Ordinal) ?? false));
        // An unknown file yields null rather than an error.
        if (sahip is null) return (byte[]?)null;
        return DemoPaintJpeg(sahip.IsPortrait && sahip.Kind == MediaKind.Image,
            sahip.Kind == MediaKind.Video ? AdminStrings.DemoVideoLabel : sahip.Name);
    });

    /// <summary>Önizleme için etiketli degrade JPEG çizer (dikeyde 540×960, yatayda 960×540).</summary>
    private static byte[]? DemoPaintJpeg(bool portrait, string label)
    {
        // Rendering failures produce null instead of an exception, and the caller passes that null
        // on as "no file".
        try
        {
            var w = portrait ? 540 : 960;
            var h = portrait ? 960 : 540;
            var visual = new DrawingVisual();
            using (var ctx = visual.RenderOpen())
            {
                var brush = new LinearGradientBrush(Color.FromRgb(0x5A, 0x2E, 0x12), Color.FromRgb(0xC2, 0x7A, 0x2C), 35);
                ctx.DrawRectangle(brush, null, new Rect(0, 0, w, h));
                ctx.DrawEllipse(new SolidColorBrush(Color.FromArgb(0x55, 0xF4, 0xD3, 0x9C)), null, new Point(w * 0.62, h * 0.55), w * 0.3, w * 0.3);
                // The label is laid out with Turkish culture rules.
                var ft = new FormattedText(label, CultureInfo.GetCultureInfo("tr"), FlowDirection.LeftToRight, new Typeface("Segoe UI"), portrait ? 44 : 52, Brushes.White, 1.0);
                // The text sits 40 px from the left and bottom edges, measured from its own
                // height.
                ctx.DrawText(ft, new Point(40, h - 40 - ft.Height));
            }
            var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }
        catch (Exception exc) when (exc is InvalidOperationException or NotSupportedException) { return null; }
    }

    /// <summary>Test/önizleme: ekranı çevrimdışı ve güncel değil işaretler, son görülmeyi geriye çeker.</summary>
    public void SimulateBoardLastSeen(Guid screenId, TimeSpan ago)
    {
        // The simulation writes under the same lock as the rest of the demo state.
        lock (_lock)
        {
            DevKahve();
            var ix = _boardScreens.FindIndex(s => s.Id == screenId);
            if (ix < 0) return;
            // The screen is set back to offline and out of date, with last-seen moved earlier by
            // ago. An unknown screen id is ignored.
            _boardScreens[ix] = _boardScreens[ix] with { Online = false, UpToDate = false,
                LastSeenAt = MenuBoardNow() - ago };
        }
    }

    /// <summary>Görselin piksel boyutu; çözülemezse varsayılan Full HD (dikey/yatay) boyut döner.</summary>
    private static (int W, int H) DemoImageSize(byte[] bytes, bool portraitFallback)
    {
        try
        {
            using var ms = new MemoryStream(bytes, false);
            var frame = BitmapFrame.Create(ms, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            return (frame.PixelWidth, frame.PixelHeight);
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException or InvalidOperationException)
        {
            return portraitFallback ? (1080, 1920) : (1920, 1080);
        }
    }

    public Task DeleteMenuBoardMediaAsync(string id, CancellationToken ct = default) => Run(() =>
    {
        // Media used by any playlist scene cannot be deleted.
        if (_boardPlaylists.Any(p => p.Scenes.Any(s => s.MediaId == id)))
            throw Refusal(AdminStrings.MenuBoardPlaylistInUse, AdminStrings.MenuBoardMediaInScene, HttpStatusCode.Conflict);
        _boardMedia.RemoveAll(m => m.Id == id);
        return true;
    });

    public Task<MenuBoardPreviewDto> CreateMenuBoardPreviewAsync(Guid? screenId, Guid? playlistId, CancellationToken ct = default)
        => Run(CreateDemoPreview);

    /// <summary>Test/önizleme: ekranın nabız sinyalini taklit eder.</summary>
    public void SimulateBoardHeartbeat(Guid screenId, bool online, string? nowPlaying = null, bool upToDate = true)
    {
        lock (_lock)
        {
            DevKahve();
            var ix = _boardScreens.FindIndex(s => s.Id == screenId);
            if (ix < 0) return;
            // A null nowPlaying keeps the previous value. An offline heartbeat leaves LastSeenAt
            // unchanged.
            _boardScreens[ix] = _boardScreens[ix] with { Online = online, UpToDate = upToDate,
                NowPlaying = nowPlaying ?? _boardScreens[ix].NowPlaying,
                LastSeenAt = online ? MenuBoardNow() : _boardScreens[ix].LastSeenAt };
        }
    }

    #region Siparişler / ödeme

    public Task<OrderDto> UpdateOrderInfoAsync(Guid orderId, UpdateOrderInfoRequest r, CancellationToken ct = default) => Islem(() =>
    {
        Izin(Permission.OrderVoid); var o = Siparis(orderId); Erisim(o);
        // The guest count changes only when one is sent.
        if (r.GuestCount is { } gs) o.Guests = gs;
        // A note that is empty or only whitespace clears the note. Null leaves it as it was.
        if (r.Note is not null) o.Note = string.IsNullOrWhiteSpace(r.Note) ? null : r.Note.Trim();
        IzIsle(o, AdminStrings.TelemetryOrderInfoUpdated);
        return Dto(o);
    });

    public Task<OrderDto> SetOrderCustomerAsync(Guid orderId, SetCustomerRequest r, CancellationToken ct = default) => Islem(() =>
    {
        Izin(Permission.OrderVoid); var o = Siparis(orderId); Erisim(o);
        // A null customer id detaches the customer. An unknown id is answered with 404.
        if (r.CustomerId is { } cid)
        {
            var c = _customers.GetValueOrDefault(cid) ?? throw Refusal(AdminStrings.CustomersNotFound, AdminStrings.CustomersNotFoundBody, HttpStatusCode.NotFound);
            o.CustomerId = c.Id; o.CustomerName = c.Name;
        }
        else { o.CustomerId = null; o.CustomerName = null; }
        IzIsle(o, AdminStrings.TelemetryOrderInfoUpdated);
        return Dto(o);
    });

    /// <summary>Satır tutarları: brüt, indirim ve net (iptal satırı sıfır, ikram tamamen indirim).</summary>
    private static (decimal V, decimal IndirimTutari, decimal Tutar) Calc(DemoKalem l)
    {
        // Cancelled lines count as zero in every column.
        if (l.Status == LineStatus.Voided) return (0, 0, 0);
        // Gross is rounded once. For example, 12.50 × 3 = 37.50.
        var v = Money.Round(l.UnitGross * l.Qty);
        // A complimentary line discounts its whole gross, so net is 0.
        if (l.IkramMi) return (v, v, 0);
        // A percent discount is rounded. For example, 10% of 37.50 is 3.75, giving net 33.75. A
        // fixed discount is capped at gross, so 50 off 37.50 gives net 0.
        var d = l.IndirimOrani is null ? 0m : l.IndirimOrani.Kind == DiscountKind.Percent
            ? Money.Round(v * l.IndirimOrani.Value / 100m) : Math.Min(l.IndirimOrani.Value, v);
        return (v, d, v - d);
    }

    public bool PromotionsInTotals { get => _promotionsInTotals; set => _promotionsInTotals = value; }

    private (IReadOnlyDictionary<Guid, decimal> Amount, decimal) SepetAra(DemoSiparis o)
    {
        // Promotions add nothing when they are switched off, when the order is closed, or when the
        // Promotions module is not licensed.
        if (!PromotionsInTotals || o.Status == OrderStatus.Closed || !ymv.Modules.Any(m => m.Module == LicensedModule.Promotions))
            return (NoLineAmounts, 0m);
        // Any failure in the promotion search falls back to no adjustments, so totals can still be
        // shown.
        try { return Search(o); } catch (Exception) { return (NoLineAmounts, 0m); }
    }
    #endregion
}
