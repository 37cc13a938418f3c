/*
 * Backs a product-image picker: opening it resets search and category, then builds one list with
 * name-based suggestions on top and search results below. Every rebuild cancels the previous
 * thumbnail pass and, while the picker is open, starts a new pass that loads thumbnails one item
 * at a time. Each item loads its own thumbnail on a worker thread and shares any load already in
 * progress. Choosing an item reads the large image off the UI thread and passes it to Chosen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed partial class LibraryImageItem : ObservableObject
{
    private readonly IProductImageLibrary _library;
    private Task? _loading;

    [ObservableProperty] private BitmapSource? _thumbnail;

    public LibraryImageItem(IProductImageLibrary library, LibraryImage image, bool isSuggested)
    {
        _library = library;
        Image = image;
        IsSuggested = isSuggested;
    }

    public LibraryImage Image { get; }
    public string Name => Image.Name;
    public string Category => Image.Category;
    public bool IsSuggested { get; }

    public Task EnsureThumbnailAsync()
    {
        if (Thumbnail is not null) return Task.CompletedTask;
        // Reuses the in-flight task, so a second call during a load waits on the same work instead
        // of starting another.
        return _loading ??= LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            Thumbnail = await Task.Run(() => _library.LoadThumbnail(Image));
        }
        finally
        {
            // Clearing in finally lets a failed load be retried on the next call; after success
            // the non-null Thumbnail returns early.
            _loading = null;
        }
    }
}

public sealed partial class ProductImagePicker : ObservableObject
{
    private readonly IProductImageLibrary _library;
    private string _productName;
    private CancellationTokenSource? _thumbs;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _selectedCategory;
    [ObservableProperty] private string _countText;
    [ObservableProperty] private bool _noResult;
    [ObservableProperty] private int _suggestedCount;

    /// <summary>
    /// Açılışta kategori ve arama temizlenirken yeniden kuruluşu bastırır;
    /// böylece liste tek kez kurulur.
    /// </summary>
    private bool _suspendRebuild;

    public ObservableCollection<LibraryImageItem> Items { get; } = new();

    public ProductImagePicker(IProductImageLibrary library)
    {
        _library = library;
        // "Tümü" is prepended as the all-categories entry; Rebuild maps it to a null category
        // filter.
        Categories = ["Tümü", .. library.Categories];
        _selectedCategory = Categories[0];
    }

    public bool IsAvailable => _library.IsAvailable;
    public IReadOnlyList<string> Categories { get; }

    /// <summary>Seçim sonrası çağrılır: (seçilen görsel, ham bayt).</summary>
    public event Func<LibraryImage, byte[], Task>? Chosen;

    public void Open(string productName)
    {
        _productName = productName;
        // Without suspension each of the two resets below would trigger its own rebuild.
        _suspendRebuild = true;
        SearchText = string.Empty;
        SelectedCategory = Categories[0];
        _suspendRebuild = false;
        IsOpen = true;
        // Runs after IsOpen is true so the rebuild also starts thumbnail loading.
        Rebuild();
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand]
    private void ClearSearch() => SearchText = string.Empty;

    partial void OnIsOpenChanged(bool value)
    {
        // The pass stops before its next item; a thumbnail already loading still finishes.
        if (!value) _thumbs?.Cancel();
    }

    partial void OnSearchTextChanged(string value)
    {
        if (!_suspendRebuild) Rebuild();
    }

    partial void OnSelectedCategoryChanged(string value)
    {
        if (!_suspendRebuild) Rebuild();
    }

    private void Rebuild()
    {
        _thumbs?.Cancel();
        Items.Clear();

        var category = SelectedCategory == "Tümü" ? null : SelectedCategory;
        var hasSearch = !string.IsNullOrWhiteSpace(SearchText);

        // Suggestions appear only in the unfiltered view: any search text or a specific category
        // yields none.
        IReadOnlyList<LibraryMatch> suggested =
            hasSearch || category is not null
                ? Array.Empty<LibraryMatch>()
                : _library.Suggest(_productName, 50, 6);

        // Drops search results already shown as suggestions, e.g. suggestion A with results A and
        // B gives A (suggested) then B.
        var shown = new HashSet<LibraryImage>();

        // Önerilenler üstte: ürün adı zaten yazılı, kullanıcı sadece tıklıyor.
        foreach (var match in suggested)
            if (shown.Add(match.Image)) Items.Add(new LibraryImageItem(_library, match.Image, true));

        foreach (var image in _library.Search(SearchText, category))
            if (shown.Add(image)) Items.Add(new LibraryImageItem(_library, image, false));

        // Counts suggestion matches, including any whose image was a duplicate and not added.
        SuggestedCount = suggested.Count;
        // Stays false when the library is unavailable, so an empty list is then not reported as no
        // results.
        NoResult = Items.Count == 0 && _library.IsAvailable;
        CountText = $"{Items.Count} görsel";

        if (IsOpen)
        {
            _thumbs = new CancellationTokenSource();
            // Works on a copy so a later Items.Clear does not change the list being walked; the
            // task is not awaited.
            _ = LoadThumbnailsAsync(Items.ToList(), _thumbs.Token);
        }
    }

    private static async Task LoadThumbnailsAsync(IReadOnlyList<LibraryImageItem> items, CancellationToken ct)
    {
        foreach (var item in items)
        {
            if (ct.IsCancellationRequested) return;
            await item.EnsureThumbnailAsync();
        }
    }

    [RelayCommand]
    private async Task ChooseAsync(LibraryImageItem? item)
    {
        if (item is null) return;

        var raw = await Task.Run(() => _library.ReadLarge(item.Image));
        // A null read or no subscriber ends the choice without notifying anyone.
        if (raw is null || Chosen is null) return;

        await Chosen(item.Image, raw);
    }
}

public sealed record PhotoCropOption(Galvotec.Pos.Desktop.Domain.PhotoCrop Crop, string Name);
