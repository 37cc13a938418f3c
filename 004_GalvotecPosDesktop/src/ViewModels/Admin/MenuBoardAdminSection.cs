/*
 * Admin view-model section for the menu-board screens. Loading first reads the menu snapshot and
 * business name from the main API, keeping a product index and the set of sold-out product IDs. It
 * then fetches the board state from the menu-board API. Offline-type failures put the section into
 * a read-only offline mode with a message instead of applying new state. Editing is allowed only
 * when write permission is granted and the section is online, and text such as quota and warnings
 * is derived from the current State.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed partial class MenuBoardAdminSection : AdminSection
{
    private readonly IMenuBoardApi _api;
    private readonly Infrastructure.IShellLauncher? _shell;
    private readonly Func<DateTimeOffset> _now;
    private TimeSpan _serverOffset = TimeSpan.Zero;
    /// <summary>
    /// Effective clock: the injected clock shifted by _serverOffset, which starts at zero, so with
    /// no offset it equals the injected clock.
    /// </summary>
    private DateTimeOffset Now() => _now() + _serverOffset;
    private MenuIndex? _menu;
    /// <summary>
    /// IDs of the products whose SoldOutAt is set in the latest loaded snapshot. It is rebuilt on
    /// each non-null snapshot.
    /// </summary>
    private readonly HashSet<Guid> _soldOut = new();
    /// <summary>
    /// Fallback business name, kept whenever the settings call throws an ApiException.
    /// </summary>
    private string _businessName = "İşletme";

    [ObservableProperty] private MenuBoardTab _tab;

    public ObservableCollection<MenuBoardScreenRow> Screens { get; } = new();

    public ObservableCollection<MenuBoardPlaylistDto> PlaylistItems { get; } = new();
    public ObservableCollection<MenuBoardScheduleDto> ScheduleItems { get; } = new();

    public ObservableCollection<BoardMediaRow> MediaRows { get; } = new();

    public ObservableCollection<BoardGroupRow> GroupRows { get; } = new();
    public ObservableCollection<BoardWeekRowView> WeekRows { get; } = new();
    public ObservableCollection<BoardWeekRowView> ScreenWeekRows { get; } = new();
    public IReadOnlyList<BoardOption> GroupOptions { get; private set; } = Array.Empty<BoardOption>();
    public IReadOnlyList<BoardOption> ScheduleOptions { get; private set; } = Array.Empty<BoardOption>();
    public IReadOnlyList<BoardOption> PlaylistOptions { get; private set; } = Array.Empty<BoardOption>();
    public IReadOnlyList<BoardOption> CategoryOptions { get; private set; } = Array.Empty<BoardOption>();
    public IReadOnlyList<BoardOption> ProductOptions { get; private set; } = Array.Empty<BoardOption>();
    public IReadOnlyList<BoardMediaOption> MediaOptions { get; private set; } = Array.Empty<BoardMediaOption>();

    /// <summary>
    /// Can be replaced at initialization. It defaults to MenuBoardVideoPoster.GrabAsync, which
    /// takes a string and returns image bytes.
    /// </summary>
    public Func<string, Task<byte[]>> VideoPoster { get; init; } = MenuBoardVideoPoster.GrabAsync;

    /// <summary>
    /// Thumbnail cache with case-sensitive ordinal keys, so paths differing only in letter case are
    /// cached separately.
    /// </summary>
    private readonly Dictionary<string, ImageSource> _thumbs = new(StringComparer.Ordinal);

    public bool HasGroups => GroupRows.Count > 0;
    public bool HasWeek => WeekRows.Count > 0;
    public bool HasScreenWeek => ScreenWeekRows.Count > 0;
    public int ScreenCount => Screens.Count;
    public bool HasScreens => Screens.Count > 0;

    [ObservableProperty] private BoardWizard _wizard;

    /// <summary>
    /// Both CanEdit and IsReadOnlyBoard read IsOffline, so changing it raises their notifications
    /// too.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanEdit), nameof(IsReadOnlyBoard))] private bool _isOffline;

    [ObservableProperty] private string? _offlineText;
    [ObservableProperty] private MenuBoardStateDto? _state;
    [ObservableProperty] private string? _lastSyncText;
    /// <summary>
    /// Screen ID asked for by SelectScreenById before a matching row existed in Screens.
    /// </summary>
    private Guid? _pendingScreen;

    [ObservableProperty] private MenuBoardScreenRow? _selectedScreen;

    [ObservableProperty] private string _editName = "";
    [ObservableProperty][NotifyPropertyChangedFor("EditRotationVisible")] private bool _editPortrait;
    [ObservableProperty] private int _editRotation;
    [ObservableProperty] private bool _editStrike;
    [ObservableProperty] private BoardTheme _editTheme;
    [ObservableProperty] private BoardOption? _editSchedule;
    [ObservableProperty] private BoardOption? _editPlaylist;
    [ObservableProperty][NotifyPropertyChangedFor("EditInGroup", "EditOwnPlan")] private BoardOption? _editGroup;

    /// <summary>
    /// One option per BoardTheme value, with the enum's default value marked selected at start.
    /// </summary>
    public IReadOnlyList<BoardThemeOption> ThemeOptions { get; } =
        Enum.GetValues<BoardTheme>().Select(t => new BoardThemeOption(t) { IsSelected = t == default }).ToList();

    [ObservableProperty] private string _newGroupName = "";

    public const string DefaultPlaylistName = "Tüm menü";

    [ObservableProperty] private MenuBoardPlaylistDto? _selectedPlaylistItem;
    [ObservableProperty] private BoardPlaylistEditor? _editor;
    [ObservableProperty] private string? _playlistMessage;
    [ObservableProperty] private bool _playlistPreviewPortrait;

    [ObservableProperty] private MenuBoardScheduleDto? _selectedScheduleItem;
    [ObservableProperty] private BoardScheduleEditor? _scheduleEditor;
    [ObservableProperty] private string? _scheduleMessage;

    [ObservableProperty] private string? _mediaMessage;
    [ObservableProperty] private bool _isUploading;

    public const string ImageFilter = "Görsel (JPG, PNG, WEBP, BMP, GIF)|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.gif|Tüm dosyalar|*.*";
    public const string VideoFilter = "Video (MP4, MOV)|*.mp4;*.m4v;*.mov|Tüm dosyalar|*.*";

    /// <summary>
    /// Starts as a completed task, so awaiting it before any thumbnail work returns at once.
    /// </summary>
    internal Task ThumbnailsTask { get; private set; } = Task.CompletedTask;

    public string Intro =>
        "Ürün, fiyat ve Tükendi bilgisi menüden canlı gelir. " +
        "Burada yalnız ne, ne zaman, hangi ekranda gösterileceği seçilir.";

    /// <summary>
    /// For example, with CanWrite true and IsOffline true, CanEdit is false and IsReadOnlyBoard is
    /// true.
    /// </summary>
    public bool CanEdit => CanWrite && !IsOffline;
    public bool IsReadOnlyBoard => !CanEdit;

    /// <summary>
    /// CanEdit reads CanWrite, so both edit flags are re-raised after the base license
    /// notifications.
    /// </summary>
    internal override void RaiseLicenseChanged()
    {
        base.RaiseLicenseChanged();
        OnPropertyChanged(nameof(CanEdit)); OnPropertyChanged(nameof(IsReadOnlyBoard));
    }

    /// <summary>
    /// When no clock is passed, the local DateTimeOffset.Now is used. The shell launcher is
    /// optional and may stay null.
    /// </summary>
    public MenuBoardAdminSection(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run,
        IMenuBoardApi api, Infrastructure.IShellLauncher? shell = null, Func<DateTimeOffset>? now = null)
        : base("Menü ekranları", "\uE7F4", ctx, run)
    { _api = api; _shell = shell; _now = now ?? (() => DateTimeOffset.Now); }

    /// <summary>
    /// Locked only when a license is present and either lacks the QrMenu module or is a free plan.
    /// A null license is not locked.
    /// </summary>
    public override bool MenuLocked => License is { } l && (!l.HasModule(LicensedModule.QrMenu) || l.IsFreePlan);

    /// <summary>
    /// Used bytes are divided as doubles and shown with one decimal, while the quota uses integer
    /// division and truncates. For example, 1,572,864 bytes used shows 1.5 MB, and a quota of the
    /// same size shows 1 MB.
    /// </summary>
    public string QuotaText => State is not { } s
        ? ""
        : $"Kullanılan alan: {s.MediaBytesUsed / 1024d / 1024d:0.#} MB / {s.MediaBytesQuota / 1024L / 1024L} MB";

    public string? MenuWarning
    {
        get
        {
            // No warning without state or once the menu is published. Otherwise the message
            // depends on whether any screens exist yet.
            if (State is not { } s || s.MenuPublished) return null;
            return s.Screens.Count != 0
                ? "Menü henüz buluta ulaşmadı: ekranlar ürün gösteremez. Birkaç dakika içinde gönderilir; sürerse internet bağlantısını ve menüde satıştaki ürün olduğunu kontrol edin."
                : "Menü, ilk ekran eklenince ekranlar için buluta gönderilir (QR menünün açık olması gerekmez).";
        }
    }

    public string ScreenQuotaText => State is not { } s ? "" : $"{s.Screens.Count} / {s.ScreenQuota} ekran";

    /// <summary>
    /// Prefers the server's time from the state and falls back to the local Now() when ServerTime
    /// is the default value.
    /// </summary>
    public string? LongOfflineText => State is not { } s
        ? null
        : MenuBoardRules.LongOfflineWarning(s.Screens, s.ServerTime == default ? Now() : s.ServerTime);

    /// <summary>
    /// An ApiException from the snapshot or settings call is swallowed so the board state still
    /// loads. A failed snapshot call also skips the settings call, and a null snapshot keeps the
    /// previous index and sold-out set.
    /// </summary>
    protected override async Task LoadAsync(CancellationToken ct)
    {
        try
        {
            var snapshot = (await Ctx.Api.GetMenuSnapshotAsync(null, ct)).Snapshot;
            if (snapshot is not null)
            {
                _menu = new MenuIndex(snapshot);
                // Cleared first so that products no longer sold out drop out of the set.
                _soldOut.Clear();
                foreach (var product in snapshot.Products.Where(p => p.SoldOutAt is not null))
                    _soldOut.Add(product.Id);
            }
            _businessName = (await Ctx.Api.GetSettingsAsync(ct)).RestaurantName;
        }
        catch (ApiException)
        {
        }
        await ReloadStateAsync(ct);
    }

    [RelayCommand]
    private Task RefreshAsync() => Run(ReloadStateAsync);

    /// <summary>
    /// On an offline-type error it sets the offline flag and message and returns without Apply, so
    /// State and the lists keep their previous contents. Any other exception propagates to the
    /// caller.
    /// </summary>
    private async Task ReloadStateAsync(CancellationToken ct)
    {
        MenuBoardStateDto state;
        try
        {
            state = await _api.GetMenuBoardStateAsync(ct);
        }
        catch (Exception ex) when (IsOfflineError(ex))
        {
            IsOffline = true;
            OfflineText = "İnternet yok: menü ekranları şu an düzenlenemez. Ekranlar son içerikle çalışmaya devam ediyor; İnternet gelince düzenleyebilirsiniz.";
            return;
        }
        // A successful fetch leaves offline mode before the new state is applied.
        IsOffline = false;
        OfflineText = null;
        Apply(state);
    }

    /// <summary>
    /// Switches to the Screens tab and selects the row if it is loaded. Otherwise the ID is
    /// remembered in _pendingScreen.
    /// </summary>
    public void SelectScreenById(Guid id)
    {
        Tab = MenuBoardTab.Screens;
        var row = Screens.FirstOrDefault(s => s.Id == id);
        if (row is not null)
        {
            SelectedScreen = row;
            return;
        }
        _pendingScreen = id;
    }

    /// <summary>
    /// Counted as offline: an ApiException with either cloud code or a 502 or 503 status, any
    /// HttpRequestException, and any TaskCanceledException, including token cancellation.
    /// Everything else is not.
    /// </summary>
    internal static bool IsOfflineError(Exception ex) => ex switch
    {
        ApiException api => api.Code is "menuboard_cloud_unreachable" or "menuboard_cloud_not_configured"
            || api.Status is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable,
        HttpRequestException => true,
        TaskCanceledException => true,
        _ => false,
    };

    public ObservableCollection<MenuBoardAdminSection.BoardSceneLine> PreviewScenes { get; } = new();

    /// <summary>
    /// Changing Preview also raises PreviewHasOutput and PreviewOutputText, which derive from it.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor("PreviewHasOutput", "PreviewOutputText")] private BoardPreviewModel _preview;
    [ObservableProperty] private string _previewTitle;
    [ObservableProperty] private string _previewSceneText;
    [ObservableProperty] private string _previewPlaylistName;
    [ObservableProperty] private string _previewPlaylistSummary;
    [ObservableProperty] private int _previewScene;
}
