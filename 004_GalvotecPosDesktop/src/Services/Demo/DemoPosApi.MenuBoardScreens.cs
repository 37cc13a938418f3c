using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private void EnsureMenuBoardSeed()
    {
        // The flag is set before any data is built, so seeding runs at most once. If an exception
        // is thrown partway through, the seed is not retried and the lists stay partly filled.
        if (_menuBoardSeeded) return;
        _menuBoardSeeded = true;
        var now = MenuBoardNow();
        var promo = new MenuBoardMediaDto
        {
            Id = Guid.NewGuid().ToString("N"), Name = "Sezon tanıtımı", Kind = MediaKind.Video,
            ContentType = "video/mp4", Width = 1920, Height = 1080, SizeBytes = 8_400_000,
            DurationSeconds = 12, Url = "https://cdn.pos.local/menu-boards/promo-season.mp4", CreatedAt = now.AddDays(-3),
            PosterId = "DE10D000-0004-0000-0000-00000000B201",
            PosterUrl = "https://cdn.pos.local/menu-boards/logo.png",
        };
        var logo = new MenuBoardMediaDto
        {
            Id = "DE10D000-0004-0000-0000-00000000B201", Name = "Kurumsal logo", Kind = MediaKind.Image,
            ContentType = "image/png", Width = 1280, Height = 720, SizeBytes = 120_000,
            Url = "https://cdn.pos.local/menu-boards/logo.png", CreatedAt = now.AddDays(-3),
        };
        var dailyMenu = new MenuBoardMediaDto
        {
            Id = "DE10D000-0004-0000-0000-00000000B202", Name = "Günün menüsü", Kind = MediaKind.Image,
            ContentType = "image/png", Width = 1080, Height = 1920, SizeBytes = 640_000,
            Url = "https://cdn.pos.local/menu-boards/daily-menu.png", CreatedAt = now.AddDays(-2),
        };
        _boardMedia.AddRange([promo, dailyMenu, logo]);

        _boardPlaylists.AddRange([
            new MenuBoardPlaylistDto
            {
                Id = DemoBoardBreakfast, Name = "Kahvaltı", UpdatedAt = now.AddDays(-1),
                Ticker = "Tüm gün kahvaltı fırsatı.",
                Scenes =
                [
                    Scene("Kahvaltı", BoardTemplate.List, 20,
                        ["Kahvaltı tabağı", "Türk kahvesi", "Günaydın köşesi"]),
                ],
            },
            new MenuBoardPlaylistDto
            {
                Id = DemoBoardLunch, Name = "Öğle menüsü", UpdatedAt = now.AddHours(-5),
                Ticker = "Öğle menüsü hazır. Afiyet olsun!",
                Scenes =
                [
                    Scene("Öğle menüsü", BoardTemplate.List, 20,
                        ["Kahvaltı tabağı", "Mevsim çorbası", "Izgara et", "Tavuk-tost", "Türk kahvesi", "Günaydın köşesi"]
                    ) with { ProductId = Guid.Parse("DE10D000-1220-0000-0000-0000000A1001") },
                    new MenuBoardScene
                    {
                        Id = Guid.NewGuid(), Kind = SceneKind.Featured,
                        ProductId = Guid.Parse("DE10D000-1220-0000-0000-0000000A1002"),
                        DurationSeconds = 10, Title = "Öğle menüsü",
                    },
                    new MenuBoardScene { Id = Guid.NewGuid(), Kind = SceneKind.Video, MediaId = promo.Id, DurationSeconds = 12 },
                ],
            },
            new MenuBoardPlaylistDto
            {
                Id = DemoBoardEvening, Name = "Akşam menüsü", UpdatedAt = now.AddDays(-1),
                Scenes =
                [
                    Scene("Akşam menüsü", BoardTemplate.Grid, 24,
                        ["Mevsim çorbası", "Hafif franchise", "Türk kahvesi"]),
                ],
            },
            new MenuBoardPlaylistDto
            {
                Id = DemoBoardWeekend, Name = "Hafta sonu brunch", UpdatedAt = now.AddDays(-4),
                Scenes =
                [
                    Scene("Hafta sonu brunch", BoardTemplate.List, 20, ["Türk kahvesi", "Türk kahvesi"]),
                    new MenuBoardScene { Id = Guid.NewGuid(), Kind = SceneKind.Image, MediaId = dailyMenu.Id, DurationSeconds = 10, Fit = MediaFit.Fit },
                ],
            },
        ]);

        var date = DateOnly.FromDateTime(now.Date);
        // Days until the coming Friday, with 0 when today is Friday, so the occasion can fall on
        // today. For example, on a Tuesday (DayOfWeek 2) this is (5 − 2 + 7) % 7 = 3 days ahead.
        var nextFriday = date.AddDays((5 - (int)now.DayOfWeek + 7) % 7);
        _boardSchedules.Add(new MenuBoardScheduleDto
        {
            Id = DemoBoardSchedule, Name = "Standart vardiya", DefaultPlaylistId = DemoBoardEvening, UpdatedAt = now.AddDays(-1),
            Rules =
            [
                new MenuBoardScheduleRule { PlaylistId = DemoBoardBreakfast, Kind = ScheduleRuleKind.Weekly, Days = [0,1,2,3,4], StartMinute = 7 * 60, EndMinute = 11 * 60 },
                new MenuBoardScheduleRule { PlaylistId = DemoBoardWeekend, Kind = ScheduleRuleKind.Weekly, Days = [5,6], StartMinute = 8 * 60, EndMinute = 13 * 60 },
                new MenuBoardScheduleRule { PlaylistId = DemoBoardLunch, Kind = ScheduleRuleKind.Weekly, Days = [0,1,2,3,4], StartMinute = 11 * 60, EndMinute = 16 * 60 },
                new MenuBoardScheduleRule { PlaylistId = DemoBoardEvening, Kind = ScheduleRuleKind.Weekly, StartMinute = 16 * 60, EndMinute = 23 * 60 },
                new MenuBoardScheduleRule { PlaylistId = DemoBoardEvening, Kind = ScheduleRuleKind.SpecialDay, From = nextFriday, To = nextFriday, StartMinute = 20 * 60, EndMinute = 23 * 60, Label = "Cuma özel" },
            ],
        });

        _boardScreens.AddRange([
            new MenuBoardScreenDto
            {
                Id = Guid.Parse("E0000000-0000-0000-0000-00000000CC01"), Name = "Mutfak TV 1",
                Orientation = ScreenOrientation.Landscape, ScheduleId = DemoBoardSchedule,
                PairedAt = now.AddDays(-12), LastSeenAt = now.AddSeconds(-20), Online = true, UpToDate = true,
                PlayerKind = "tablet", PlayerVersion = "107.0.157.0", NowPlaying = "Öğle menüsü",
                Width = 1920, Height = 1080, SoldOut = SoldOutDisplay.Hide,
            },
            new MenuBoardScreenDto
            {
                Id = Guid.Parse("E0000000-0000-0000-0000-00000000CC02"), Name = "Mutfak TV 2",
                Orientation = ScreenOrientation.Landscape, ScheduleId = DemoBoardSchedule,
                PairedAt = now.AddDays(-12), LastSeenAt = now.AddSeconds(-40), Online = true, UpToDate = true,
                PlayerKind = "civil", PlayerVersion = "107.0.157.0", NowPlaying = "Öğle menüsü",
                Width = 1920, Height = 1080, Theme = BoardTheme.Sade,
            },
            new MenuBoardScreenDto
            {
                Id = Guid.Parse("E0000000-0000-0000-0000-00000000CC03"), Name = "Pazaryeri Köşesi",
                Orientation = ScreenOrientation.Portrait, Rotation = 90, PlaylistId = DemoBoardLunch,
                PairedAt = now.AddDays(-6), LastSeenAt = now.AddMinutes(-14), Online = false, UpToDate = false,
                PlayerKind = "civil", PlayerVersion = "107.0.157.0", NowPlaying = "Öğle menüsü",
                Width = 1920, Height = 1080,
            },
        ]);
    }

    /// <summary>
    /// The order is permission check, then the offline check, then seeding. While offline is
    /// simulated, every call fails with 503 before any seed data is created or changed.
    /// </summary>
    private Task<T> MenuBoard<T>(Func<T> work) => Guarded(() =>
    {
        HasPermission(Permission.ManageMenu);
        if (MenuBoardOffline)
            throw Err("temporary_service_error", "Demo: çevrimdışı simülasyonu", HttpStatusCode.ServiceUnavailable);
        EnsureMenuBoardSeed();
        return work();
    });

    private static ApiException Invalid(string message) => Err("request_validation_failed", message, HttpStatusCode.BadRequest);

    /// <summary>
    /// Playlists and schedules are deep-copied, but screens, media and groups hand out the live
    /// lists. Changes a caller makes to those three reach the demo store directly.
    /// </summary>
    public Task<MenuBoardStateDto> GetMenuBoardStateAsync(CancellationToken ct = default) => MenuBoard(() => new MenuBoardStateDto
    {
        Screens = _boardScreens,
        Playlists = _boardPlaylists.Select(DemoMbDeepCopy).ToList(),
        Schedules = _boardSchedules.Select(DemoMbDeepCopy).ToList(),
        Media = _boardMedia,
        Groups = _boardGroups,
    });

    public Task<MenuBoardScreenDto> ClaimMenuBoardScreenAsync(MenuBoardClaimRequest r, CancellationToken ct = default) => MenuBoard(
        () =>
        {
            // Every non-digit is dropped first, so a code typed as "123 456" is accepted. A null
            // code becomes empty and fails the six-digit check as not found.
            var digits = new string((r.Code ?? "").Where(char.IsAsciiDigit).ToArray());
            if (digits.Length != 6 || digits == DemoConstants.ExpiredPairingCode)
                throw Err("ENTITY_NOT_FOUND", "TV kodu geçersiz veya zaman aşımına uğradı.", HttpStatusCode.NotFound);
            // Only the most recently claimed code counts as used. Any earlier code can be claimed
            // again.
            if (digits == _lastClaimedBoardCode)
                throw Err("CONFLICT", "Bu kod zaten kullanılmış.", HttpStatusCode.Conflict);
            // The quota is checked before anything is created, so a rejected claim leaves no
            // fallback playlist and no half-built screen behind.
            if (_boardScreens.Count >= MenuBoardScreenQuota)
                throw Err("OPERATION_CONFLICT",
                    $"En fazla {MenuBoardScreenQuota} TV eşlenebilir; yeni bir ekran eklemek için listeden bir TV'yi kaldırın.",
                    HttpStatusCode.Conflict);
            var s = ApplyMenuBoardScreen(new MenuBoardScreenDto
            {
                Id = Guid.NewGuid(), PairedAt = MenuBoardNow().AddSeconds(_boardScreens.Count),
            }, MbAutoBind(new MenuBoardScreenRequest
            {
                Name = r.Name, Orientation = r.Orientation, Rotation = r.Rotation, SoldOut = r.SoldOut,
                Theme = r.Theme, ScheduleId = r.ScheduleId, PlaylistId = r.PlaylistId, GroupId = r.GroupId,
            }));
            // The code is recorded only after validation in ApplyMenuBoardScreen succeeds. A claim
            // rejected for a bad rotation or an unknown id does not use up the code.
            _lastClaimedBoardCode = digits;
            // The claimed TV is shown as already online and current, and these fields are set
            // after ApplyMenuBoardScreen, which does not touch them.
            s = s with
            {
                LastSeenAt = MenuBoardNow(), Online = true, UpToDate = true,
                PlayerKind = "civil", PlayerVersion = "107.0.157.0",
            };
            _boardScreens.Add(s);
            return s;
        });

    public Task<MenuBoardScreenDto> UpdateMenuBoardScreenAsync(Guid id, MenuBoardScreenRequest r, CancellationToken ct = default) => MenuBoard(() =>
    {
        var i = _boardScreens.FindIndex(s => s.Id == id);
        if (i < 0) throw Err("ENTITY_NOT_FOUND", "TV bulunamadı.", HttpStatusCode.NotFound);
        // Every editable field is taken from the request, so anything the request leaves out is
        // reset rather than kept. A request with no schedule, playlist or group is also rebound to
        // the fallback playlist.
        var updated = ApplyMenuBoardScreen(_boardScreens[i], MbAutoBind(r));
        // The screen is replaced at the same index, so the list keeps its order.
        return _boardScreens[i] = updated;
    });

    private MenuBoardScreenRequest MbAutoBind(MenuBoardScreenRequest r)
    {
        // Any explicit binding leaves the request as it is. Only a fully unbound screen gets the
        // fallback playlist.
        if (r.ScheduleId != null || r.PlaylistId != null || r.GroupId != null) return r;
        // The fallback playlist is found by its exact name and created only when it is missing. If
        // it is renamed, the next unbound screen creates a new one.
        var playlist = _boardPlaylists.FirstOrDefault(x => x.Name == "Hazır TV listesi");
        if (playlist is null)
        {
            playlist = new MenuBoardPlaylistDto
            {
                Id = Guid.NewGuid(), Name = "Hazır TV listesi", UpdatedAt = MenuBoardNow(),
                Scenes = [new MenuBoardScene { Id = Guid.NewGuid(), Kind = SceneKind.Menu, Template = BoardTemplate.List, DurationSeconds = 30 }],
            };
            _boardPlaylists.Add(playlist);
        }
        return r with { PlaylistId = playlist.Id };
    }

    private MenuBoardScreenDto ApplyMenuBoardScreen(MenuBoardScreenDto screen, MenuBoardScreenRequest r)
    {
        // The rotation is validated for every orientation, even though it is stored only for
        // portrait screens.
        if (!MenuBoardLimits.Rotations.Contains(r.Rotation))
            throw Invalid("Ekran döndürme açısı 0, 90, 180 veya 270 olmalı.");
        if (r.ScheduleId is { } sid && _boardSchedules.All(x => x.Id != sid))
            throw Invalid("Seçilen kuruluş takvimi bulunamadı.");
        if (r.PlaylistId is { } pid && _boardPlaylists.All(x => x.Id != pid))
            throw Invalid("Seçilen oynatma listesi bulunamadı.");
        if (r.GroupId is { } gid && _boardGroups.All(x => x.Id != gid))
            throw Invalid("Seçilen içerik grubu bulunamadı.");
        // A blank or whitespace-only name becomes the default. Otherwise the name is trimmed and
        // then cut to at most 60 characters.
        var name = string.IsNullOrWhiteSpace(r.Name) ? "Yeni ekran" : r.Name.Trim();
        return screen with
        {
            Name = name.Length > 60 ? name[..60] : name,
            Orientation = r.Orientation, Rotation = r.Orientation == ScreenOrientation.Portrait ? r.Rotation : 0,
            SoldOut = r.SoldOut, ScheduleId = r.ScheduleId, PlaylistId = r.PlaylistId,
            Theme = Enum.IsDefined(r.Theme) ? r.Theme : BoardTheme.Dark,
            GroupId = r.GroupId,
        };
    }

    public Task DeleteMenuBoardScreenAsync(Guid id, CancellationToken ct = default) => MenuBoard(() =>
    {
        // RemoveAll deletes every screen with this id. A count of zero is the only case reported
        // as not found.
        if (_boardScreens.RemoveAll(s => s.Id == id) == 0)
            throw Err("ENTITY_NOT_FOUND", "TV bulunamadı.", HttpStatusCode.NotFound);
        // The returned value only satisfies the generic helper. Callers receive a plain Task.
        return true;
    });
}
