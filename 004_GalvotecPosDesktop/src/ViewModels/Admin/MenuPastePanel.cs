/*
 * Lets a user bring in a product list by pasting text, picking a CSV or text file, or picking an
 * .xlsx file, has the server preview it, and then applies that same preview. Editing the text or
 * the fallback category marks any earlier preview stale and discards it. A preview either parses
 * the text locally into CSV or sends the .xlsx bytes unchanged, then keeps the server's preview
 * and the exact bytes it checked. Import runs only on a fresh preview with at least one add or
 * update, and it resends those bytes with the preview's SHA-256. The owning section supplies
 * categories, products, the API, the call runner and the screen mode.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Import;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Yapıştır / CSV / Excel bölmesi — önceki önizleme ile eklendi, güncellendi, aynı sayılır.</summary>
public sealed partial class MenuPastePanel : ObservableObject
{
    /// <summary>Test enjeksiyonu: varsayılan olarak gerçek panodaki metni okur.</summary>
    public static Func<string?> ReadClipboard { get; set; } = () =>
    {
        // Any clipboard failure is turned into null, so callers treat it the same as an empty
        // clipboard.
        try { return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null; }
        catch (Exception) { return null; }
    };

    private readonly MenuAdminSection _owner;
    /// <summary>
    /// Raw .xlsx bytes waiting to be previewed; while this is set, preview ignores Text.
    /// </summary>
    private byte[]? _file;
    private string? _fileName;
    private ImportPreviewDto? _preview;

    public MenuPastePanel(MenuAdminSection owner) => _owner = owner;

    public ObservableCollection<PastePreviewRow> Rows { get; } = [];
    public ObservableCollection<string> CategoryOptions { get; } = [];

    [ObservableProperty]
    public partial string? Summary { get; set; }

    [ObservableProperty]
    public partial string? Error { get; set; }

    [ObservableProperty]
    public partial string Text { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string FallbackCategory { get; set; } = "Genel";

    [ObservableProperty]
    public partial bool IsStale { get; set; } = true;

    [ObservableProperty]
    public partial string? FileLabel { get; set; }

    partial void OnTextChanged(string value)
    {
        // Typing non-empty text drops a loaded spreadsheet so that the text takes over. An empty
        // value, such as the reset in LoadFileAsync, leaves the file in place.
        if (_file is not null && value.Length > 0) { _file = null; _fileName = null; FileLabel = null; }
        MarkStale();
    }

    partial void OnFallbackCategoryChanged(string value) => MarkStale();

    /// <summary>
    /// Clearing the preview here means CanImport stays false until PreviewAsync succeeds again.
    /// </summary>
    private void MarkStale()
    {
        IsStale = true;
        _preview = null;
        OnPropertyChanged(nameof(CanImport));
    }

    public bool CanImport
    {
        get
        {
            var p = _preview;
            // For example, 0 adds and 3 updates gives true, while a preview where every row is
            // unchanged or in error gives false.
            return !IsStale && p is not null && p.AddCount + p.UpdateCount > 0;
        }
    }

    public bool HasRows => Rows.Count > 0;

    [RelayCommand]
    private void Back() => _owner.Mode = MenuMode.Editor;

    internal void Open()
    {
        Error = null;
        CategoryOptions.Clear();
        // Only active categories are offered as fallback choices.
        foreach (var c in _owner.AllCategories.Where(c => c.IsActive)) CategoryOptions.Add(c.Name);
        // The fallback falls back in turn: the selected category, then the first active one, then
        // the literal default.
        FallbackCategory = _owner.SelectedCategory?.Name
            ?? CategoryOptions.FirstOrDefault()
            ?? "Genel";
    }

    [RelayCommand]
    private async Task PasteFromClipboardAsync()
    {
        var text = ReadClipboard();
        if (string.IsNullOrWhiteSpace(text)) { Error = "Önce ürün listesini yapıştırın."; return; }
        Text = text;
        await PreviewAsync();
    }

    [RelayCommand]
    private async Task PickFileAsync()
    {
        var path = await _owner.Context.Dialogs.PickOpenFileAsync("Excel veya CSV (*.xlsx;*.csv;*.txt)|*.xlsx;*.csv;*.txt");
        if (path is null) return;
        var info = new FileInfo(path);
        // The limit is 524,288 bytes, checked before anything is read into memory.
        if (info.Length > 512 * 1024) { Error = "Dosya çok büyük (en çok 512 KB). Daha az satırla deneyin."; return; }
        await LoadFileAsync(info.Name, await File.ReadAllBytesAsync(path));
    }

    /// <summary>Dosyayı yükler: .xlsx olduğu gibi gönderilir, diğerleri metin olarak okunur.</summary>
    internal async Task LoadFileAsync(string fileName, byte[] bytes)
    {
        // The extension check ignores case, so ".XLSX" also counts as a spreadsheet. The text is
        // emptied before the bytes are stored, so the text-change handler does not discard them.
        if (fileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            Text = string.Empty;
            _file = bytes;
            _fileName = fileName;
            FileLabel = fileName;
            MarkStale();
        }
        else Text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');

        await PreviewAsync();
    }

    [RelayCommand]
    private async Task PreviewAsync()
    {
        Error = null;
        Rows.Clear();

        List<PastedProduct> localErrors = [];
        byte[] bytes;
        string name;
        // When a spreadsheet is loaded, local parsing is skipped and the server alone checks the
        // rows.
        if (_file is not null && _fileName is not null)
        {
            bytes = _file;
            name = _fileName;
        }
        else
        {
            var parsed = MenuPasteParser.Parse(Text);
            if (parsed.Count == 0) { Error = "Önce ürün listesini yapıştırın."; Summary = null; OnPropertyChanged(nameof(HasRows)); return; }
            // Rows the parser rejected are kept so that they can be shown and counted next to the
            // server's errors.
            localErrors = parsed.Where(p => p.Error is not null).ToList();
            if (localErrors.Count == parsed.Count)
            {
                // Tümü hatalıysa kategori taramayı atla — sunucuya gitmeyecek.
                Error = "Okunabilen ürün yok. Her satırda ad ve fiyat olmalı, örnek: Latte 130.";
                foreach (var e in localErrors) Rows.Add(new PastePreviewRow(e));
                Summary = string.Format("{0} satır okundu · {1} hatalı", parsed.Count, localErrors.Count);
                OnPropertyChanged(nameof(HasRows));
                return;
            }

            // A blank fallback is replaced by the default, and any other value is trimmed.
            var fallback = string.IsNullOrWhiteSpace(FallbackCategory) ? "Genel" : FallbackCategory.Trim();
            var csv = MenuPasteParser.ToCsv(parsed, fallback, existingCategoryOf: n =>
            {
                // A name that matches an existing product, compared case-insensitively in the
                // current culture, keeps that product's current category instead of the fallback.
                var existing = _owner.AllProducts.FirstOrDefault(p => string.Equals(p.Name, n, StringComparison.CurrentCultureIgnoreCase));
                return existing is null ? null : _owner.AllCategories.FirstOrDefault(c => c.Id == existing.CategoryId)?.Name;
            });
            // The UTF-8 byte order mark is prepended to the generated CSV.
            bytes = new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray();
            name = "yapistirilan-urunler.csv";
            _fileName = null;
        }

        ImportPreviewDto? preview = null;
        // The request carries only the name and the base64 content; no hash is expected at the
        // preview stage.
        var request = new ImportFileRequest { FileName = name, ContentBase64 = Convert.ToBase64String(bytes) };
        var ok = await _owner.Runner(async ct =>
            preview = await _owner.Context.Api.PreviewImportAsync(ImportKind.Products, request, ct));

        if (!ok || preview is null)
        {
            // The header hint appears only for spreadsheets, since text input has already been
            // checked locally.
            if (_file is not null) Error = "Excel dosyasında ilk satır başlık olmalı: Ürün adı, Fiyat, Kategori. Başlık yoksa hücreleri kopyalayıp yapıştırın.";
            OnPropertyChanged(nameof(HasRows));
            return;
        }

        _preview = preview;
        // Mühürleneni uygula — sınamadığımız dosyayı bir kez daha okutma.
        _pendingBytes = bytes;
        // These bytes are the ones ImportAsync sends, so later edits cannot change what gets
        // applied.
        _pendingName = name;

        foreach (var e in localErrors) Rows.Add(new PastePreviewRow(e));
        foreach (var r in preview.Rows) Rows.Add(new PastePreviewRow(r));

        // The error total adds the rows rejected locally to the rows the server rejected.
        Summary = string.Format("{0} ürün eklenecek · {1} ürünün fiyatı güncellenecek · {2} aynı · {3} hatalı",
            preview.AddCount, preview.UpdateCount, preview.UnchangedCount, preview.ErrorCount + localErrors.Count);
        IsStale = false;
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(HasRows));
    }

    private byte[]? _pendingBytes;
    private string? _pendingName;

    [RelayCommand]
    private async Task ImportAsync()
    {
        // Write permission is checked first, before any preview state.
        if (!_owner.CanWrite) { Error = Strings.Lic_ReadOnly; return; }
        var p = _preview;
        // All four values come from the same successful preview, so a missing one means the
        // preview is stale or was never made.
        if (IsStale || p is null || _pendingBytes is null || _pendingName is null)
        { Error = "Liste değişti. Önizle'ye basın."; return; }

        if (p.AddCount + p.UpdateCount == 0) { Error = Strings.Imp_NothingToApply; return; }

        // The server can match the hash against the previewed content. Rows in error are skipped
        // only when the preview reported some.
        var request = new ImportFileRequest
        {
            FileName = _pendingName,
            ContentBase64 = Convert.ToBase64String(_pendingBytes),
            ExpectedSha256 = p.Sha256,
            SkipErrors = p.ErrorCount > 0
        };
        ImportResultDto? result = null;
        var ok = await _owner.Runner(async ct =>
            result = await _owner.Context.Api.ApplyImportAsync(ImportKind.Products, request, ct));
        // On failure the panel keeps its state, so the user can retry without previewing again.
        if (!ok || result is null) return;

        Text = string.Empty;
        _file = null;
        FileLabel = null;
        Rows.Clear();
        Summary = null;
        MarkStale();
        // The menu data is reloaded before returning to the editor, so the new products and prices
        // are visible there.
        await _owner.ReloadAsync();
        _owner.Mode = MenuMode.Editor;
        _owner.Message = string.Format("İçe aktarıldı: {0} ürün eklendi, {1} ürün güncellendi.", result.Added, result.Updated);
    }
}
