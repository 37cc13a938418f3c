/*
 * Admin page model for the customer display, split between settings kept on this machine and media
 * kept on the server. The constructor copies local settings into fields and fills the monitor
 * list. LoadAsync then fetches the server config, and Apply splits it into Slides and Logo.
 * SaveLocalAsync writes only local settings. Upload, remove and reorder each go through Run and
 * the API. On success they re-apply the returned config, call Saved and ask the display service to
 * refresh its media.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.CustomerDisplay;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.CustomerDisplay;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Admin → "Müşteri ekranı" sayfası: ikinci monitörde ne gösterileceği,
/// hangi ekranda gösterileceği ve medyanın sunucuya nasıl yükleneceği.
///
/// Hangi ekranın müşteri ekranı olduğu monitör kimliğinden (device id) seçilir, sıradan değil.
///
/// Ekran ayarları bu makinede saklanır (SaveLocalAsync); medya ve sıra sunucuya yazılır.
/// </summary>
public sealed partial class CustomerDisplayAdminSection : AdminSection
{
    /// <summary>
    /// Held for the whole page's life: settings for the local save, monitors for the eligible list,
    /// and the service for screen swaps and media refreshes.
    /// </summary>
    private readonly ISettingsStore _settings;
    private readonly IDisplayMonitors _monitors;
    private readonly ICustomerDisplayService _service;

    /// <summary>
    /// Only monitors that CustomerDisplayService.Eligible accepts; ReloadMonitors rebuilds the list
    /// on each call.
    /// </summary>
    public ObservableCollection<DisplayMonitor> Monitors { get; } = new();
    /// <summary>
    /// Non-logo media in server Order; the order of this collection is exactly what SaveOrderAsync
    /// sends back as the slide order.
    /// </summary>
    public ObservableCollection<CustomerDisplayMediaRow> Slides { get; } = new();

    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private bool _fillImages;

    /// <summary>Hangi düzen. Yerel ayarlardan okunur, bu makinede kaydedilir.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsSplitLayout), nameof(LayoutHint))]
    private CustomerDisplayLayout _layout;
    [ObservableProperty] private string? _mediaMessage;
    [ObservableProperty] private bool _isUploading;
    /// <summary>
    /// Starts at 8 until Apply overwrites it with the server value; the 3..120 range is enforced
    /// only when the order is saved.
    /// </summary>
    [ObservableProperty] private int _imageSeconds = 8;

    /// <summary>Seçili ekranda gösterilecek olan.</summary>
    [ObservableProperty] private DisplayMonitor? _selectedMonitor;
    /// <summary>
    /// Kept apart from Slides so moving or reordering slides never touches the logo.
    /// </summary>
    [ObservableProperty] private CustomerDisplayMediaRow? _logo;

    public const string ImageFilter = "Görsel (JPG, PNG, WEBP, BMP, GIF)|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.gif;*.tif;*.tiff|Tüm dosyalar|*.*";
    public const string LogoFilter = "Logo (PNG, JPG, WEBP)|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif|Tüm dosyalar|*.*";
    public const string VideoFilter = "Video (MP4)|*.mp4|Tüm dosyalar|*.*";

    public CustomerDisplayAdminSection(
        PageContext ctx,
        Func<Func<CancellationToken, Task>, Task<bool>> run,
        ISettingsStore settings,
        IDisplayMonitors monitors,
        ICustomerDisplayService service)
        : base("Müşteri ekranı", "\uE7F4", ctx, run)
    {
        _settings = settings;
        _monitors = monitors;
        _service = service;
        // The backing fields are set directly, so the generated change handlers and notifications
        // do not fire during construction.
        _enabled = settings.Current.CustomerDisplayEnabled;
        _fillImages = settings.Current.CustomerDisplayImageFill;
        _layout = CustomerDisplayLayouts.Resolve(settings.Current);
        // Also selects the saved monitor, which raises OnSelectedMonitorChanged and so refreshes
        // ResolutionText and ImageHint.
        ReloadMonitors();
    }

    /// <summary>Önerilen ölçü: seçili ekranın çözünürlüğü.</summary>
    public string ImageHint
    {
        get
        {
            // A 2560×1440 selected monitor gives "2560×1440 px"; with no monitor selected,
            // RecommendedSize falls back to 1920×1080.
            var (width, height) = RecommendedSize;
            return $"Önerilen ölçü: {width}×{height} px (müşteri ekranının çözünürlüğü, yatay). " +
                   "JPG, PNG ya da WEBP; en çok 5 MB. " +
                   "Büyük ya da farklı biçimli görseller yüklenirken ekrana uygun boyuta küçültülür ve gerekirse JPG'ye çevrilir.";
        }
    }

    /// <summary>Seçili ekran ne kadar iri. Seçili ekran yoksa 1920×1080 varsayılan.</summary>
    private (int Width, int Height) RecommendedSize
        => SelectedMonitor is { } monitor ? (monitor.Width, monitor.Height) : (1920, 1080);

    public string VideoHint => "Video: MP4 (H.264), 1920×1080, en çok 50 MB; sessiz oynatılır. H.265/HEVC, MOV, AVI ve MKV desteklenmez.";

    public string LogoHint => "Logo: kare 512×512 px PNG, şeffaf arka plan; en çok 2 MB. JPG/WEBP seçilirse PNG'ye çevrilir.";
    public string Intro => "İkinci monitörde müşteriye sipariş, toplam ve ödeme gösterilir; boşta logonuz ve yüklediğiniz görsel/videolar sırayla döner. " +
                           "Diğer masalar, maliyet, PIN ve telefon numarası asla gösterilmez.";

    /// <summary>Bölünmüş düzen: solda medya, sağda sipariş.</summary>
    public bool IsSplitLayout
    {
        // Layout is a projection of only Split versus Classic: setting false always yields
        // Classic. Change notification for this property comes from the attribute on the layout
        // field.
        get => Layout == CustomerDisplayLayout.Split;
        set => Layout = value ? CustomerDisplayLayout.Split : CustomerDisplayLayout.Classic;
    }

    public string LayoutHint => IsSplitLayout
        ? "Bölünmüş: solda işletme logosu ve müşteri ekranı görselleri (yoksa menü ekranı görselleri), sağda hesap özeti. Görseller bu sayfadaki Medya bölümünden gelir; ayrıca yükleme gerekmez."
        : "Klasik: boşta görseller tam ekran, siparişte tam ekran fiş tablosu.";

    /// <summary>
    /// Depends on Monitors.Count, which raises no notification for this property, so ReloadMonitors
    /// announces the change explicitly.
    /// </summary>
    public string? MonitorWarning
        => Monitors.Count == 0 ? Strings.CustomerDisplay_NoMonitor : null;
    public string MonitorRule => Strings.CustomerDisplay_MonitorRule;

    /// <summary>Ekran değiştirmek için servis ve en az iki monitör gerekir.</summary>
    public bool CanSwapScreens => _service is not null && Monitors.Count > 1;

    /// <summary>
    /// Enabled only while a service exists and there are at least two monitors; ReloadMonitors
    /// re-evaluates this.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSwapScreens))]
    private async Task SwapScreensAsync()
    {
        if (_service is null) return;
        var swapped = await _service.SwapScreensAsync();
        // The list is reloaded after every swap attempt. Message is cleared when the service
        // reports no swap.
        ReloadMonitors();
        Message = swapped ? Strings.CustomerDisplay_SwapScreensDone : null;
    }

    /// <summary>Seçili ekranın çözünürlüğü (yalnız bilgi).</summary>
    public string? ResolutionText
    {
        get
        {
            var monitor = SelectedMonitor;
            return monitor is null
                ? null
                : $"Seçili ekranın çözünürlüğü: {monitor.Width}×{monitor.Height} px — görselleri bu ölçüde hazırlayın.";
        }
    }

    /// <summary>
    /// ResolutionText and ImageHint are both computed from SelectedMonitor, so each change must
    /// announce them.
    /// </summary>
    partial void OnSelectedMonitorChanged(DisplayMonitor? value)
    {
        OnPropertyChanged(nameof(ResolutionText));
        OnPropertyChanged(nameof(ImageHint));
    }

    [RelayCommand]
    private void ReloadMonitors()
    {
        // Cleared first so that repeated reloads do not duplicate entries.
        Monitors.Clear();
        var all = _monitors.List();
        var pos = _monitors.PosMonitors();

        foreach (var monitor in CustomerDisplayService.Eligible(all, pos))
            Monitors.Add(monitor);

        // Searches all monitors, not just the eligible ones, using the saved device id and name
        // from settings together with the POS monitors.
        SelectedMonitor = CustomerDisplayService.PickSaved(
            all,
            _settings.Current.CustomerDisplayMonitorId,
            _settings.Current.CustomerDisplayMonitor,
            pos);

        // These derived values and the command's CanExecute do not follow the collection by
        // themselves.
        OnPropertyChanged(nameof(MonitorWarning));
        OnPropertyChanged(nameof(CanSwapScreens));
        SwapScreensCommand.NotifyCanExecuteChanged();
    }

    protected override async Task LoadAsync(CancellationToken ct)
    {
        var cfg = await Ctx.Api.GetCustomerDisplayAsync(ct);
        // Replaces both the local media view and ImageSeconds with the server state.
        Apply(cfg);
    }

    private void Apply(CustomerDisplayConfigDto cfg)
    {
        // Slides is rebuilt wholesale on each Apply; logos are excluded and the rest are sorted by
        // Order.
        Slides.Clear();
        foreach (var media in cfg.Media.Where(m => m.Kind != Contracts.CustomerDisplay.CustomerDisplayMediaKind.Logo).OrderBy(m => m.Order))
            Slides.Add(new CustomerDisplayMediaRow(media));

        // If the server returns more than one logo, only the first is shown.
        var logo = cfg.Media.FirstOrDefault(m => m.Kind == Contracts.CustomerDisplay.CustomerDisplayMediaKind.Logo);
        Logo = logo is null ? null : new CustomerDisplayMediaRow(logo);

        ImageSeconds = cfg.ImageSeconds;
    }

    // --- Bu makinede -------------------------------------------------

    [RelayCommand]
    private async Task SaveLocalAsync()
    {
        // The with-expression copies the current settings record with these five values replaced,
        // and nothing here is sent to the server. With no monitor selected, both monitor id and
        // name are saved as null.
        await _settings.SaveAsync(_settings.Current with
        {
            CustomerDisplayEnabled = Enabled,
            CustomerDisplayMonitorId = SelectedMonitor?.DeviceId,
            CustomerDisplayMonitor = SelectedMonitor?.DeviceName,
            CustomerDisplayImageFill = FillImages,
            CustomerDisplayLayout = Layout,
        });
        // Disabled takes precedence; otherwise the message depends on whether a monitor is
        // selected.
        Message = !Enabled
            ? "Müşteri ekranı kapatıldı."
            : SelectedMonitor is null
                ? "Ayar kaydedildi; ikinci ekran bağlı olmadığı için müşteri ekranı açılmadı. İkinci ekran takılınca açılır."
                : "Müşteri ekranı açıldı.";
    }

    // --- Sunucu (herkes) ---------------------------------------------

    [RelayCommand]
    private Task AddImageAsync() => UploadAsync(Contracts.CustomerDisplay.CustomerDisplayMediaKind.Image, ImageFilter);

    [RelayCommand]
    private Task AddVideoAsync() => UploadAsync(Contracts.CustomerDisplay.CustomerDisplayMediaKind.Video, VideoFilter);

    /// <summary>Logoyu yükler.</summary>
    [RelayCommand]
    private Task SetLogoAsync() => UploadAsync(Contracts.CustomerDisplay.CustomerDisplayMediaKind.Logo, LogoFilter);

    /// <summary>
    /// Steps run in order: pick a file, check the raw size, prepare it for the recommended size,
    /// upload, apply the result, then refresh the service. Returning early at any step leaves the
    /// server untouched.
    /// </summary>
    private async Task UploadAsync(Contracts.CustomerDisplay.CustomerDisplayMediaKind kind, string filter)
    {
        // Stops a second upload from starting while one is in progress.
        if (!CanWrite || IsUploading) return;

        var path = await Ctx.Dialogs.PickOpenFileAsync(filter);
        if (path is null) return;

        MediaMessage = null;
        var name = Path.GetFileName(path);

        // Ham dosyanın üst sınırı: video 50 MB, diğerleri 40 MB.
        var maxBytes = kind == Contracts.CustomerDisplay.CustomerDisplayMediaKind.Video
            ? 50L * 1024 * 1024
            : 40L * 1024 * 1024;

        long length;
        try
        {
            // Only the size is read here; IO and access errors become a message and no upload.
            length = new FileInfo(path).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MediaMessage = "Dosya okunamadı: " + name;
            return;
        }

        // For example, a 45 MB image (47,185,920 bytes) exceeds 41,943,040 and is rejected, while
        // a 45 MB video fits under 52,428,800.
        if (length > maxBytes)
        {
            MediaMessage = kind == Contracts.CustomerDisplay.CustomerDisplayMediaKind.Video
                ? "Video en çok 50 MB olabilir."
                : "Dosya çok büyük (en çok 40 MB). Daha küçük bir görsel seçin.";
            return;
        }

        // Set before the try so the finally resets it on every return path, including failed reads
        // and failed preparation.
        IsUploading = true;
        try
        {
            // Yüklemeden önce seçili ekranın ölçüsüne göre hazırlanır.
            MediaMessage = "Hazırlanıyor: " + name;

            MediaPrepareResult prepared;
            // Read on the calling thread before Task.Run, so preparation uses the monitor that was
            // selected when the upload began.
            var (boxWidth, boxHeight) = RecommendedSize;
            try
            {
                // Reading the file and preparing it run on a pool thread. IO errors from
                // ReadAllBytes surface through the await and are caught below.
                prepared = await Task.Run(() => CustomerDisplayMediaPreparer.Prepare(
                    kind,
                    File.ReadAllBytes(path),
                    name,
                    boxWidth,
                    boxHeight,
                    null));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MediaMessage = "Dosya okunamadı: " + name;
                return;
            }

            // A missing Media means preparation refused the file, and its Error text is shown
            // instead.
            if (prepared.Media is not { } media)
            {
                MediaMessage = prepared.Error;
                return;
            }

            MediaMessage = "Yükleniyor: " + media.FileName;
            // Run reports success as true. Apply runs inside it, so Slides changes only when the
            // server accepted the upload.
            var ok = await Run(async ct =>
            {
                // The prepared bytes are uploaded from a read-only stream that is disposed when
                // the lambda ends.
                using var stream = new MemoryStream(media.Bytes, writable: false);
                var cfg = await Ctx.Api.UploadCustomerDisplayMediaAsync(kind, stream, media.FileName, ct);
                Apply(cfg);
            });
            if (ok)
            {
                Saved();
                // The uploaded file name is the prepared one, which may differ from the picked
                // name when the file was converted. Any preparation note is appended.
                MediaMessage = "Eklendi: " + media.FileName + "." + (media.Note is null ? string.Empty : " " + media.Note);
                if (_service is not null) await _service.RefreshMediaAsync();
            }
            else
            {
                // Uses the original picked name, since the prepared media may never have been
                // sent.
                MediaMessage = "Yüklenemedi: " + name + ". Ayrıntı için sayfanın üstündeki uyarıya bakın.";
            }
        }
        finally
        {
            IsUploading = false;
        }
    }

    [RelayCommand]
    private async Task RemoveAsync(CustomerDisplayMediaRow? row)
    {
        // A null row comes from a command invoked without a parameter.
        if (row is null || !CanWrite) return;
        var ok = await Run(async ct =>
        {
            // After the delete, the config is fetched again so Slides and Logo match the server.
            await Ctx.Api.DeleteCustomerDisplayMediaAsync(row.Dto.Id, ct);
            var cfg = await Ctx.Api.GetCustomerDisplayAsync(ct);
            Apply(cfg);
        });
        if (ok)
        {
            Saved();
            if (_service is not null) await _service.RefreshMediaAsync();
        }
    }

    [RelayCommand]
    private Task MoveUpAsync(CustomerDisplayMediaRow? row) => MoveAsync(row, -1);

    [RelayCommand]
    private Task MoveDownAsync(CustomerDisplayMediaRow? row) => MoveAsync(row, +1);

    private async Task MoveAsync(CustomerDisplayMediaRow? row, int delta)
    {
        if (row is null || !CanWrite) return;
        // With 3 slides, moving index 0 up gives to = -1 and moving index 2 down gives to = 3;
        // both return without saving.
        var from = Slides.IndexOf(row);
        var to = from + delta;
        if (from < 0 || to < 0 || to >= Slides.Count) return;
        // The local list is reordered first, and SaveOrderAsync then sends its new order.
        Slides.Move(from, to);
        await SaveOrderAsync();
    }

    [RelayCommand]
    private async Task SaveOrderAsync()
    {
        if (!CanWrite) return;
        // ImageSeconds is clamped only in the request: 1 is sent as 3 and 500 as 120. The property
        // picks up the server value once Apply runs on the response.
        var req = new CustomerDisplayConfigRequest
        {
            Order = Slides.Select(s => s.Dto.Id).ToList(),
            ImageSeconds = Math.Clamp(ImageSeconds, 3, 120),
        };

        var ok = await Run(async ct =>
        {
            var saved = await Ctx.Api.SaveCustomerDisplayAsync(req, ct);
            // The server's answer replaces the local Slides, so they end up in the order the
            // server stored.
            Apply(saved);
        });
        if (ok)
        {
            Saved();
            if (_service is not null) await _service.RefreshMediaAsync();
        }
    }
}
