/*
 * Drives a bulk price-change screen for the owner section's menu. Whenever direction, percentage,
 * rounding or scope changes, a preview of active products whose price would actually change is
 * rebuilt. Applying first checks write permission, a valid percentage and a non-empty preview,
 * then asks for confirmation. It then sends one request with an idempotency token that stays the
 * same across retries and repeat taps until it succeeds. Products, categories, the selected
 * category, mode and message all live on the owner.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Toplu fiyat değiştirme paneli — yüzdeli ± artırma/azaltma + yuvarlama,
/// satır satır canlı önizleme (preview). Onay → sunucuya toplu fiyat değişikliği gönderilir.</summary>
public sealed partial class PriceChangePanel : ObservableObject
{
    private readonly MenuAdminSection _owner;
    /// <summary>
    /// Kept between Apply attempts so a repeated submit reuses the same key; Refresh drops it
    /// whenever the preview inputs change, and a successful apply drops it too.
    /// </summary>
    private IdempotencyToken? _token;

    /// <summary>
    /// The chosen Value goes both to MenuPriceMath.Apply for the preview and to the request as
    /// RoundTo, so the preview and the server use the same step.
    /// </summary>
    public IReadOnlyList<RoundingChoice> Roundings { get; } =
    [
        new(0m, "Yok"),
        new(0.5m, "0,50 ₺"),
        new(1m, "1 ₺"),
        new(5m, "5 ₺"),
        new(10m, "10 ₺"),
    ];

    public IReadOnlyList<string> QuickPercents { get; } = ["5", "10", "15", "20", "25"];

    public ObservableCollection<PriceChangePreviewRow> Lines { get; } = [];

    /// <summary>true → artır (+), false → azalt (−).</summary>
    [ObservableProperty] private bool _increase = true;

    [ObservableProperty] private string _percentText = "10";

    /// <summary>true → tüm kategoriler, false → yalnız seçili kategori (eskisi gibi).</summary>
    [ObservableProperty] private bool _allMenu;

    [ObservableProperty] private RoundingChoice? _rounding;
    [ObservableProperty] private string? _summary;
    [ObservableProperty] private string? _error;

    public PriceChangePanel(MenuAdminSection owner)
    {
        _owner = owner;
    }

    public string CategoryScopeText =>
        $"Bu kategori: {_owner.SelectedCategory?.Name ?? "—"}";

    /// <summary>
    /// The inverse view of Increase for a second radio button; setting it writes Increase, whose
    /// change handler raises this property's notification.
    /// </summary>
    public bool Decrease
    {
        get => !Increase;
        set => Increase = !value;
    }

    public bool CategoryOnly
    {
        get => !AllMenu;
        set => AllMenu = !value;
    }

    /// <summary>
    /// Rounding is only filled when null, so an earlier choice survives reopening. The explicit
    /// Refresh is needed because setting AllMenu to its current value raises no change callback.
    /// </summary>
    internal void Open()
    {
        Error = null;
        Rounding ??= Roundings[2]; // varsayılan: 1 ₺
        AllMenu = _owner.SelectedCategory is null;
        Refresh();
    }

    [RelayCommand]
    private void Back() => _owner.Mode = MenuMode.Editor;

    [RelayCommand]
    private void SetPercent(string? value)
    {
        if (value is not null)
        {
            PercentText = value;
        }
    }

    partial void OnAllMenuChanged(bool value)
    {
        OnPropertyChanged(nameof(CategoryOnly));
        Refresh();
    }

    partial void OnIncreaseChanged(bool value)
    {
        OnPropertyChanged(nameof(Decrease));
        Refresh();
    }

    partial void OnPercentTextChanged(string value) => Refresh();
    partial void OnRoundingChanged(RoundingChoice? value) => Refresh();

    /// <summary>Yüzde metnini ± yönle birleştir; geçersizse null.</summary>
    internal decimal? Percent
    {
        get
        {
            // Accepts 0 < p ≤ 300, and a decrease is capped at 90. For example, "15" with Decrease
            // gives -15, while "95" with Decrease gives null.
            if (!Money.TryParse(PercentText, out var p) || p is <= 0 or > 300 || (!Increase && p > 90))
            {
                return null;
            }
            return Increase ? p : -p;
        }
    }

    private IEnumerable<ProductDto> Scope() => _owner.AllProducts
        .Where(p => p.IsActive && (AllMenu || p.CategoryId == _owner.SelectedCategory?.Id));

    /// <summary>Önizleme — fiyatı değişecek satırlar (kategori kurulum sırasına göre).
    /// Gösterilen öyle değişecek; ürüne girilmez, sadece önizleme.</summary>
    internal void Refresh()
    {
        _token = null; // önizleme değişti → önceki Idempotency-Key artık geçersiz
        OnPropertyChanged(nameof(CategoryScopeText));
        Lines.Clear();
        // An empty box shows no error, so clearing the field to retype is quiet; any other invalid
        // text shows the hint.
        if (Percent is not decimal percent)
        {
            Summary = null;
            Error = string.IsNullOrWhiteSpace(PercentText) ? null : "Yüzdeyi 1 ile 300 arasında bir rakamla yazın (ör. 10).";
            return;
        }
        Error = null;
        var rounding = Rounding?.Value ?? 0;
        // Maps each category id to its position in AllCategories so rows follow category order. A
        // product whose category is not listed gets 0 and sorts with the first category.
        var order = _owner.AllCategories.Select((c, i) => (c.Id, i)).ToDictionary(x => x.Id, x => x.i);
        foreach (var p in Scope()
                     .OrderBy(p => order.GetValueOrDefault(p.CategoryId))
                     .ThenBy(p => p.SortOrder))
        {
            var newPrice = MenuPriceMath.Apply(p.Price, percent, rounding);
            // Only rows whose price really changes are listed, and Lines.Count feeds both the
            // summary and ApplyAsync's empty check.
            if (newPrice != p.Price)
            {
                Lines.Add(new PriceChangePreviewRow(p.Name, p.Price, newPrice));
            }
        }
        Summary = $"{Lines.Count} ürünün fiyatı değişecek.";
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        if (!_owner.CanWrite)
        {
            Error = Strings.Lic_ReadOnly;
            return;
        }
        if (Percent is not decimal percent)
        {
            Error = "Yüzdeyi 1 ile 300 arasında bir rakamla yazın (ör. 10).";
            return;
        }
        if (Lines.Count == 0)
        {
            Error = "Değişecek fiyat yok (fiyatı 0 olan ürünler değişmez).";
            return;
        }

        var confirmed = await _owner.Context.Dialogs.ConfirmAsync(
            "Toplu fiyat değiştir",
            $"{Lines.Count} ürünün fiyatı %{Math.Abs(percent).ToString("0.##", Money.Turkish)} {(Increase ? "artacak" : "azalacak")}. Onaylıyor musunuz?",
            "Fiyatları güncelle", "Vazgeç");
        if (!confirmed)
        {
            return;
        }

        // The request carries the scope, percentage and rounding rather than the previewed prices,
        // so the new prices are computed on the server side.
        var request = new PriceChangeRequest
        {
            CategoryId = AllMenu ? null : _owner.SelectedCategory?.Id,
            Percent = percent,
            RoundTo = Rounding?.Value ?? 0,
        };
        _token ??= IdempotencyToken.New(); // tekrarlı dokunuşta ikinci bir artış olmasın
        var token = _token;
        PriceChangeResultDto? result = null;
        var ok = await _owner.Runner.Invoke(async ct =>
        {
            result = await IdempotentRetry.RunAsync(token,
                t => _owner.Context.Api.ChangePricesAsync(request, t, ct), ct: ct);
        });
        // On failure the token is kept, so the next tap retries under the same key instead of
        // applying a second increase.
        if (!ok || result is null)
        {
            return;
        }
        // Clearing the token after success makes the next change a new operation; the reload
        // refreshes AllProducts before returning to the editor.
        _token = null;
        await _owner.ReloadAsync();
        _owner.Mode = MenuMode.Editor;
        _owner.Message = $"{result.Updated} ürünün fiyatı güncellendi.";
    }
}
