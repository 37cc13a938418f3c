/*
 * Manages the photo of one QR menu category. LoadAsync resets all state and, unless the caller
 * already knows there is no image, fetches the saved image for the preview. Picking a file or
 * passing bytes crops the image to a square and shrinks it off the UI thread, then holds the
 * result as a pending photo. SaveAsync uploads the large JPEG and the thumbnail as base64, and
 * RemoveAsync deletes the image after the user confirms. Both calls run through the injected run
 * wrapper and report the new known state through ImageStateChanged, while Cancel drops the pending
 * photo and reloads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Desktop.Domain;
using System.IO;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// QR menüdeki kategori görseli: seç, küçült, önizle, sunucuya kaydet / kaldır.
/// </summary>
public sealed partial class CategoryPhotoEditor : ObservableObject
{
    /// <summary>
    /// This is 41,943,040 bytes, and larger input is rejected before any decoding starts.
    /// </summary>
    private const int MaxInputBytes = 40 * 1024 * 1024;

    private readonly PageContext _ctx;
    /// <summary>
    /// The wrapper is given the API call and passes it a cancellation token; when it returns false,
    /// Save and Remove return without changing any state.
    /// </summary>
    private readonly Func<Func<CancellationToken, Task>, Task<bool>> _run;
    private byte[]? _original;
    /// <summary>
    /// The image state supplied by the caller, or the one set after save or remove; Cancel reuses
    /// it when reloading, and null means unknown, so the server is asked.
    /// </summary>
    private QrMenuImageState? _knownState;

    public CategoryPhotoEditor(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run)
    {
        _ctx = ctx;
        _run = run;
    }

    public ProductPhotoSet? Processed { get; private set; }

    /// <summary>Kaydetme ya da kaldırma sonrası kategorinin bilinen görsel durumunu bildirir.</summary>
    public event Action<Guid, QrMenuImageState?>? ImageStateChanged;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCategory))]
    private Guid? _categoryId;

    [ObservableProperty]
    private string? _categoryName;

    public bool HasCategory => CategoryId is not null;

    [ObservableProperty]
    private System.Windows.Media.Imaging.BitmapSource? _preview;

    [ObservableProperty]
    private bool _hasPendingPhoto;

    [ObservableProperty]
    private bool _hasSavedPhoto;

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private bool _isWarning;

    [ObservableProperty]
    private QrMenuImageState _cloudState = QrMenuImageState.None;

    public async Task LoadAsync(Guid? categoryId, string? name, QrMenuImageState? knownState = null, CancellationToken ct = default)
    {
        CategoryId = categoryId;
        CategoryName = name;
        _knownState = knownState;
        _original = null;
        Processed = null;
        HasPendingPhoto = false;
        Message = null;
        IsWarning = false;
        Preview = null;
        HasSavedPhoto = false;
        CloudState = QrMenuImageState.None;

        // A known state of None skips the network fetch, while null (unknown) still fetches.
        if (categoryId is not { } id || knownState == QrMenuImageState.None) return;

        byte[]? saved = null;
        try { saved = await _ctx.Api.GetQrMenuCategoryImageAsync(id, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { saved = null; }
        // If another LoadAsync switched the category during the await, this stale result is
        // dropped.
        if (CategoryId != id) return;

        HasSavedPhoto = saved != null;
        Preview = ProductImageShrinker.Load(saved, 240);
        // A fetched image with no known state is shown as Pending.
        CloudState = saved == null ? QrMenuImageState.None : knownState ?? QrMenuImageState.Pending;
    }

    [RelayCommand]
    private async Task PickAsync()
    {
        var path = await _ctx.Dialogs.PickImageFileAsync();
        if (path is null) return;

        byte[] raw;
        try { raw = await File.ReadAllBytesAsync(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Warn("Dosya okunamadı."); return; }
        await UseBytesAsync(raw);
    }

    /// <summary>En çok 40 MB kabul edilir; kare kırpılıp küçültülür.</summary>
    public async Task UseBytesAsync(byte[] raw)
    {
        if (raw.Length > MaxInputBytes)
        { Warn("Dosya çok büyük (en çok 40 MB)."); return; }
        _original = raw;

        // Decoding and resizing run on a thread-pool thread, and a null result means the bytes
        // could not be decoded.
        var set = await Task.Run(() => ProductPhotoProcessor.Process(raw, PhotoCrop.Square, null));
        if (set is null)
        {
            Processed = null;
            HasPendingPhoto = false;
            Warn("Fotoğraf okunamadı. JPEG, PNG, WEBP, BMP ya da GIF seçin.");
            return;
        }

        Processed = set;
        HasPendingPhoto = true;
        Preview = ProductImageShrinker.Load(set.Large, 240);
        // The longer side decides: 500x800 gives 800, so there is no warning, while 500x500 gives
        // 500, which is below 600 and warns.
        var small = Math.Max(set.LargeWidth, set.LargeHeight) < 600;
        Message = small ? "Fotoğraf küçük: menüde bulanık görünebilir (en az 600 piksel önerilir)." : "Kaydet'e basınca QR menüye gider.";
        IsWarning = small;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (CategoryId is not { } id || Processed is not { } set) return;

        QrMenuCategoryDto? saved = null;
        if (!await _run(async ct =>
        {
            var req = new QrMenuCategoryImageRequest
            {
                ContentType = "image/jpeg",
                Base64 = Convert.ToBase64String(set.Large),
                ThumbContentType = set.SmallContentType,
                ThumbBase64 = Convert.ToBase64String(set.Small),
            };
            saved = await _ctx.Api.UploadQrMenuCategoryImageAsync(id, req, ct);
        })) return;

        // Uses the state returned by the server, or Pending when the response or its state is
        // null.
        CloudState = saved?.ImageState ?? QrMenuImageState.Pending;
        HasPendingPhoto = false;
        HasSavedPhoto = true;
        _original = null;
        Message = "Kaydedildi. QR menüye birkaç saniye içinde (internet yoksa bağlantı gelince) gider.";
        IsWarning = false;
        // A null known state makes the next LoadAsync fetch the image again instead of skipping
        // it.
        SetKnownState(id, null);
    }

    [RelayCommand]
    private void Cancel()
    {
        _original = null;
        Processed = null;
        HasPendingPhoto = false;
        // A fire-and-forget reload that restores the saved preview and clears the messages.
        _ = LoadAsync(CategoryId, CategoryName, _knownState);
    }

    private void SetKnownState(Guid id, QrMenuImageState? state)
    {
        _knownState = state;
        ImageStateChanged?.Invoke(id, state);
    }

    [RelayCommand]
    private async Task RemoveAsync()
    {
        // Removing is only possible once a saved photo has been loaded or saved.
        if (CategoryId is not { } id || !HasSavedPhoto) return;
        if (!await _ctx.Dialogs.ConfirmAsync(
            "Kategori fotoğrafını kaldır",
            "Fotoğraf QR menüden kaldırılsın mı?",
            "Kaldır", "Vazgeç", danger: true)) return;
        if (!await _run(ct => _ctx.Api.DeleteQrMenuCategoryImageAsync(id, ct))) return;

        HasSavedPhoto = false;
        Preview = null;
        CloudState = QrMenuImageState.None;
        Message = "Fotoğraf kaldırıldı.";
        IsWarning = false;
        SetKnownState(id, QrMenuImageState.None);
    }

    private void Warn(string text)
    {
        Message = text;
        IsWarning = true;
    }
}
