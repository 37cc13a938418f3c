using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>Seçim listesindeki bir satır: gerçek değeri ve ekranda görünen metni.</summary>
public sealed record Choice<T>(T? Value, string Text)
{
    public override string ToString() => Text;
}

/// <summary>
/// Stok ekranlarının beklediği seçim kütüphanesi: ürün, depo, tedarikçi, grup. Buradaki listeler kullanıcıya
/// ne seçilebileceğini GÖSTERMEK içindir.
///
/// Alan daraltma (<see cref="Galvotec.Pos.Desktop.Domain.StockAccess"/>) istemcide DENETİM DEĞİL gösterme
/// kolaylığıdır.
/// </summary>
public sealed class StockCatalog : ObservableObject
{
    private readonly PageContext _ctx;
    private Task? _inflight;

    public ObservableCollection<StockItemDto> Items { get; } = new();
    public ObservableCollection<WarehouseDto> Warehouses { get; } = new();
    public ObservableCollection<SupplierDto> Suppliers { get; } = new();
    public ObservableCollection<string> Groups { get; } = new();

    public StockCatalog(PageContext ctx)
    {
        _ctx = ctx;
    }

    public bool IsLoaded { get; private set; }

    public StockItemDto? Item(Guid id) => Items.FirstOrDefault(i => i.Id == id);

    /// <summary>
    /// Taranan barkod veya elle yazılan kod/ad için TEK kaydı bulur; yoksa null. Eşleşme katı sıradadır
    /// (barkod ya da kod aynen → ad aynen → içeren ilk): taradığını hiç değilken başka bir ürüne düşürmek
    /// sayıma sessizce YANLIŞ ürün yazdırırdı.
    /// </summary>
    public StockItemDto? Find(string text)
    {
        var t = (text ?? string.Empty).Trim();
        if (t.Length == 0)
            return null;

        // Barcode matching is exact and case-sensitive; code matching ignores case without regard
        // to culture.
        return Items.FirstOrDefault(i => i.Barcode == t || string.Equals(i.Code, t, StringComparison.OrdinalIgnoreCase))
               ?? Items.FirstOrDefault(i => string.Equals(i.Name, t, StringComparison.CurrentCultureIgnoreCase))
               ?? Items.FirstOrDefault(i => i.Name.Contains(t, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// İlk kez (<c>IsLoaded</c> kapalıyken) aynı anda çekmek isteyenlerin HEPSİ aynı görevi bekler
    /// (<see cref="_inflight"/>); <paramref name="force"/> ise listeleri yeniden yükler.
    /// </summary>
    public Task EnsureAsync(CancellationToken ct, bool force = false)
    {
        if (IsLoaded && !force)
            return Task.CompletedTask;

        // Without force, a caller arriving mid-load shares the running task instead of starting a
        // second fetch that would refill the same collections.
        if (!force && _inflight is { } bekleyen)
            return bekleyen;

        var t = LoadCoreAsync(ct);
        // A forced load is not stored as the shared task, so later non-forced callers do not wait
        // on it; they may still share an earlier one.
        if (!force && !t.IsCompleted)
            _inflight = t;
        return t;
    }

    private async Task LoadCoreAsync(CancellationToken ct)
    {
        try
        {
            await LoadAllAsync(ct);
        }
        finally
        {
            // Clearing in finally means a failed or cancelled load leaves no stale task, and the
            // next call starts a fresh fetch.
            _inflight = null;
        }
    }

    private async Task LoadAllAsync(CancellationToken ct)
    {
        var erisim = Galvotec.Pos.Desktop.Domain.StockAccess.From(_ctx.Session, LicenseOrDefault);

        var items = await _ctx.Api.GetAllStockItemsAsync(false, ct);
        var warehouses = await _ctx.Api.GetWarehousesAsync(false, ct);
        // When suppliers are hidden, no supplier request is made and the list is emptied.
        IReadOnlyList<SupplierDto> suppliers = erisim.CanSeeSuppliers
            ? await _ctx.Api.GetSuppliersAsync(null, false, ct)
            : Array.Empty<SupplierDto>();

        // All three requests finish before any collection is touched, so a failure partway leaves
        // the earlier lists intact.
        Replace(Items, items.OrderBy(i => i.Name, StringComparer.CurrentCulture));
        Replace(Warehouses, warehouses.OrderBy(w => w.SortOrder).ThenBy(w => w.Name));
        Replace(Suppliers, suppliers);
        // Groups come from the loaded items; blank or null groups are dropped and duplicates
        // removed, so an item with no group adds no entry.
        Replace(Groups, items.Select(i => i.Group)
            .Where(g => !string.IsNullOrWhiteSpace(g)).Select(g => g!).Distinct()
            .OrderBy(g => g, StringComparer.CurrentCulture));

        // This is set only after every list is filled; a failed load leaves it unchanged.
        IsLoaded = true;
    }

    /// <summary>
    /// Tedarikçi erişimini belirlemekte kullanılan lisans durumu; atanmazsa <c>null</c> kalır.
    /// </summary>
    internal Galvotec.Pos.Desktop.Services.ILicenseState? LicenseOrDefault { get; set; }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var t in items)
            target.Add(t);
    }
}
