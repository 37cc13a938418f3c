/*
 * Manages one product's photo: raw bytes arrive from a file, a byte array or the image library
 * picker, are resized off the UI thread into a small and a large version, then shown as a preview,
 * uploaded on save or discarded on cancel. Saving, removing and using the library do nothing until
 * LoadAsync has set a product id, and Reset clears all of that state again. _original keeps the
 * raw input so that a crop change can reprocess it, and Processed holds the pending result that
 * SaveAsync uploads. Server calls go through the injected _run wrapper, and a false result leaves
 * local state untouched, with no Saved event.
 */
using System.Windows.Media.Imaging;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Yönetim ekranlarındaki ürün fotoğrafı akışı: dosyadan ya da hazır görsel kütüphanesinden seç,
/// kırp ve yeniden boyutlandır, kasaya ve QR menüye yükle ya da kaldır.
/// </summary>
public sealed partial class ProductPhotoEditor : ObservableObject
{
    private readonly PageContext _ctx;
    /// <summary>
    /// Receives a delegate that takes a cancellation token. The code treats a false result as
    /// failure and returns without changing any local state.
    /// </summary>
    private readonly Func<Func<CancellationToken, Task>, Task<bool>> _run;
    /// <summary>
    /// Raw bytes of the last chosen image, kept between selection and save or cancel. While it is
    /// set, changing the crop reprocesses these bytes.
    /// </summary>
    private byte[]? _original;

    /// <summary>Seçilen boyut: fotoğrafın hangi oranda kırpılacağını belirler.</summary>
    [ObservableProperty]
    private PhotoCropOption? _selectedCrop;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProduct))]
    private Guid? _productId;
    [ObservableProperty] private string? _productName;
    public bool HasProduct => ProductId is not null;
    [ObservableProperty] private BitmapSource? _preview;
    [ObservableProperty] private bool _hasPendingPhoto;
    [ObservableProperty] private bool _hasSavedPhoto;
    [ObservableProperty] private string? _sizeText;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _isWarning;
    [ObservableProperty] private QrMenuImageState _cloudState;

    /// <summary>Yüklemede verilen bulut durumu; Vazgeç aynı durumla yeniden yükler.</summary>
    private QrMenuImageState? _knownState;

    /// <summary>Seçilip boyutlandırılmış fotoğraf; Kaydet bunu yükler, Vazgeç siler.</summary>
    public ProductPhotoSet? Processed { get; private set; }

    public IReadOnlyList<PhotoCropOption> CropOptions { get; } =
    [
        new(PhotoCrop.Square, "Kare (1:1)"),
        new(PhotoCrop.FourThree, "Yatay (4:3)"),
    ];

    public ProductPhotoEditor(
        PageContext ctx,
        Func<Func<CancellationToken, Task>, Task<bool>> run,
        IProductImageLibrary? library = null)
    {
        _ctx = ctx;
        _run = run;
        // The editor starts with the square crop. Library images later switch to 4:3.
        SelectedCrop = CropOptions[0];
        LibrarySource = library ?? ProductImageLibrary.Default;
        Library = new ProductImagePicker(LibrarySource);
        // Choosing a library image runs the whole select, process and save chain, with no separate
        // Save click.
        Library.Chosen += UseLibraryAsync;
    }

    public ProductImagePicker Library { get; }

    internal IProductImageLibrary LibrarySource { get; }

    public event Action<Guid, ProductDto?>? Saved;

    [RelayCommand]
    private void ShowLibrary()
    {
        if (!HasProduct)
        {
            Warn("Hazır görsel için önce ürünü kaydedin.");
            return;
        }
        if (!Library.IsAvailable)
        {
            Warn("Görsel kütüphanesi bu kurulumda yok (Assets\\UrunGorselleri).");
            return;
        }
        Library.Open(ProductName);
    }

    internal async Task UseLibraryAsync(LibraryImage image, byte[] bytes)
    {
        if (!HasProduct)
            return;

        // Library images are always processed as 4:3, whatever crop the user had chosen.
        SelectedCrop = CropOptions.First(c => c.Crop == PhotoCrop.FourThree);
        _original = bytes;
        await ProcessAsync();
        if (Processed is null)
            return;

        await SaveAsync();
        // SaveAsync clears HasPendingPhoto only after a successful upload, so this check is the
        // success test that decides whether the picker closes.
        if (!HasPendingPhoto)
        {
            Library.IsOpen = false;
            Message = $"Hazır görsel kaydedildi: {image.Name}. QR menüye de gider.";
            IsWarning = false;
        }
    }

    public void Reset()
    {
        _original = null;
        Processed = null;
        ProductId = null;
        ProductName = null;
        Preview = null;
        HasPendingPhoto = false;
        HasSavedPhoto = false;
        SizeText = null;
        Message = null;
        IsWarning = false;
        CloudState = QrMenuImageState.None;
        _knownState = null;
        Library.IsOpen = false;
    }

    public async Task LoadAsync(Guid productId, string? productName, QrMenuImageState? state, CancellationToken ct = default)
    {
        ProductId = productId;
        ProductName = productName;
        _knownState = state;
        CloudState = state ?? QrMenuImageState.None;
        Library.IsOpen = false;
        _original = null;
        Processed = null;
        HasPendingPhoto = false;
        Message = null;
        IsWarning = false;
        SizeText = null;
        byte[]? saved = null;
        // Null means the cloud state is unknown, so the image is still fetched; only an explicit
        // None skips the request. Fetch errors other than cancellation just mean there is no saved
        // photo.
        if (state != QrMenuImageState.None)
        {
            try { saved = await _ctx.Api.GetQrMenuImageAsync(productId, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { saved = null; }
        }
        HasSavedPhoto = saved is not null;
        Preview = ProductImageShrinker.Load(saved, 400);
    }

    partial void OnSelectedCropChanged(PhotoCropOption? value)
    {
        // Discarded task: the partial change handler is synchronous, so reprocessing runs
        // fire-and-forget.
        if (_original is not null)
            _ = ProcessAsync();
    }

    private async Task ProcessAsync()
    {
        // Copied to a local so that the background work uses the bytes present at this moment,
        // even if _original is replaced meanwhile.
        var raw = _original;
        if (raw is null)
            return;

        var crop = (SelectedCrop ?? CropOptions[0]).Crop;
        // Boyutlandırma arayüzü kilitlemesin diye arka planda çalışır.
        var set = await Task.Run(() => ProductPhotoProcessor.Process(raw, crop));
        if (set is null)
        {
            Processed = null;
            HasPendingPhoto = false;
            Warn("Fotoğraf okunamadı. JPEG, PNG, WEBP, BMP ya da GIF seçin (HEIC için telefonda 'En uyumlu' biçimi kullanın).");
            return;
        }

        Processed = set;
        HasPendingPhoto = true;
        Preview = ProductImageShrinker.Load(set.Large, 400);
        SizeText = $"QR menü: {set.LargeWidth}×{set.LargeHeight} px, {Kb(set.Large.Length)} · Kasa: {set.SmallWidth}×{set.SmallHeight} px, {Kb(set.Small.Length)}";
        // Only the longer side is compared. For example, 800×500 gives 800, so there is no
        // warning, while 500×375 gives 500 and is flagged as small.
        var small = Math.Max(set.LargeWidth, set.LargeHeight) < 600;
        Message = small ? "Fotoğraf küçük: menüde bulanık görünebilir (en az 600 piksel önerilir)." : "Kaydet'e basınca kasaya ve QR menüye gider.";
        IsWarning = small;
    }

    [RelayCommand]
    private async Task PickAsync()
    {
        var path = await _ctx.Dialogs.PickImageFileAsync();
        if (path is not null)
            await UseFileAsync(path);
    }

    public async Task UseFileAsync(string path)
    {
        byte[] raw;
        try { raw = await File.ReadAllBytesAsync(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Warn("Dosya okunamadı."); return; }
        await UseBytesAsync(raw);
    }

    public async Task UseBytesAsync(byte[] raw)
    {
        // 40 MB is 41,943,040 bytes. Larger input is rejected before it is stored, so the previous
        // _original and Processed stay as they were.
        if (raw.Length > 40 * 1024 * 1024)
        {
            Warn("Dosya çok büyük (en çok 40 MB).");
            return;
        }
        _original = raw;
        await ProcessAsync();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (ProductId is not { } id || Processed is not { } set)
            return;

        // Önce kasa için küçük, ardından QR menü için büyük görsel yüklenir.
        ProductDto? updated = null;
        // If the QR upload fails after the small upload has already been sent, ok is false. The
        // pending photo then stays, so Save can be pressed again.
        var ok = await _run(async ct =>
        {
            updated = await _ctx.Api.UploadProductImageAsync(id, new ProductImageUploadRequest
            {
                ContentType = set.SmallContentType,
                Base64 = Convert.ToBase64String(set.Small),
            }, ct);
            var state = await _ctx.Api.UploadQrMenuImageAsync(id, new QrMenuImageUploadRequest
            {
                ContentType = "image/jpeg",
                Base64 = Convert.ToBase64String(set.Large),
            }, ct);
            // CloudState is taken from the QR upload response and decides which success message is
            // shown below.
            CloudState = state.ImageState;
        });
        if (!ok) return;

        // Clearing the known state makes a later Cancel reload with null, which forces a fetch of
        // the image just uploaded.
        _knownState = null;
        HasPendingPhoto = false;
        HasSavedPhoto = true;
        _original = null;
        Message = CloudState == QrMenuImageState.Uploaded
            ? "Kaydedildi; QR menüde."
            : "Kaydedildi. QR menüye birkaç saniye içinde (internet yoksa bağlantı gelince) gider.";
        IsWarning = false;
        // Listeners receive the product returned by the small upload; updated stays null if that
        // upload returned null.
        Saved?.Invoke(id, updated);
    }

    [RelayCommand]
    private void Cancel()
    {
        _original = null;
        Processed = null;
        HasPendingPhoto = false;
        Message = null;
        // Cancel reloads from the server using the state known at load time, restoring the saved
        // photo's preview. The reload is not awaited.
        if (ProductId is { } id)
            _ = LoadAsync(id, ProductName, _knownState);
    }

    [RelayCommand]
    private async Task RemoveAsync()
    {
        if (ProductId is not { } id || !HasSavedPhoto)
            return;
        if (!await _ctx.Dialogs.ConfirmAsync("Fotoğrafı kaldır",
                "Fotoğraf kasadan ve QR menüden kaldırılsın mı?", "Kaldır", "Vazgeç", danger: true))
            return;

        var ok = await _run(async ct =>
        {
            await _ctx.Api.DeleteProductImageAsync(id, ct);
            // The POS image is deleted before the QR image. If the second call fails, ok is false
            // and HasSavedPhoto stays true, so removal can be retried.
            await _ctx.Api.DeleteQrMenuImageAsync(id, ct);
        });
        if (!ok) return;

        HasSavedPhoto = false;
        Preview = null;
        CloudState = QrMenuImageState.None;
        // Setting None rather than null means a later Cancel skips fetching an image that no
        // longer exists.
        _knownState = QrMenuImageState.None;
        Message = "Fotoğraf kaldırıldı.";
        Saved?.Invoke(id, null);
    }

    private void Warn(string text)
    {
        Message = text;
        IsWarning = true;
    }

    /// <summary>
    /// Rounds up to whole kilobytes: 1 byte gives 1 KB, 1024 gives 1 KB, 1025 gives 2 KB and 0
    /// gives 0 KB.
    /// </summary>
    private static string Kb(int bytes) => $"{(bytes + 1023) / 1024} KB";
}
