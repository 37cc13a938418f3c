/*
 * Backs the admin section that edits reservation timing settings and the per-person set menus.
 * LoadAsync fetches the settings, then the set menus, and builds the product picker once; the
 * picker adds lines through AddItemAsync. The settings text and the set-menu editor text are
 * turned into requests by BuildRequest and BuildSetMenuRequest. Both save commands check CanWrite,
 * validate, and send inside Run, calling Saved only when Run returns true. NewSetMenu,
 * EditSetMenu, AddItemAsync and SaveSetMenuAsync all share the editor state (the Edit* fields,
 * EditItems and SelectedSetMenu), where a null SelectedSetMenu means a new menu.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Panel geneli rezervasyon ayarları: varsayılan kilit süresi, gelmedi payı, masa tutma süresi.</summary>
public sealed partial class ReservationAdminSection : AdminSection
{
    /// <summary>
    /// The timing values are kept as text so typing is free; Show replaces these defaults with
    /// server values on load and after a save.
    /// </summary>
    [ObservableProperty] private string _defaultLeadText = "60";
    [ObservableProperty] private string _noShowGraceText = "30";
    [ObservableProperty] private string _durationText = "90";
    [ObservableProperty] private string? _error;

    public ObservableCollection<SetMenuDto> SetMenus { get; } = new();
    /// <summary>
    /// EditItems is the working copy of the menu being edited; it is sent only when
    /// SaveSetMenuAsync builds a request from it.
    /// </summary>
    public ObservableCollection<SetMenuItemEdit> EditItems { get; } = new();
    /// <summary>
    /// Picker is not a generated property, so LoadSetMenusAsync raises the change notification for
    /// it by hand.
    /// </summary>
    public ProductPickerViewModel? Picker { get; private set; }
    /// <summary>
    /// Its Id decides create versus update on save, so null creates a new menu.
    /// </summary>
    [ObservableProperty] private SetMenuDto? _selectedSetMenu;
    [ObservableProperty] private string _editName = string.Empty;
    [ObservableProperty] private string _editPriceText = string.Empty;
    [ObservableProperty] private bool _editActive = true;
    [ObservableProperty] private string? _setMenuError;

    public ReservationAdminSection(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run)
        : base("Rezervasyon", "\uE787", ctx, run)
    {
    }

    protected override async Task LoadAsync(CancellationToken ct)
    {
        // Settings are loaded before the set menus, so a failure in the settings call skips the
        // menu load.
        Show(await Ctx.Api.GetReservationSettingsAsync(ct));
        await LoadSetMenusAsync(ct);
    }

    private async Task LoadSetMenusAsync(CancellationToken ct)
    {
        var menus = await Ctx.Api.GetSetMenusAsync(true, ct);
        SetMenus.Clear();
        foreach (var m in menus) SetMenus.Add(m);
        // The picker is built only on the first load, so later reloads after a save reuse it
        // without fetching the menu snapshot again.
        if (Picker is null)
        {
            var fetched = await Ctx.Api.GetMenuSnapshotAsync(null, ct);
            Picker = new ProductPickerViewModel(AddItemAsync);
            // When there is no snapshot, the picker is loaded with a null index.
            Picker.Load(fetched.Snapshot is null ? null : new MenuIndex(fetched.Snapshot));
            OnPropertyChanged(nameof(Picker));
        }
    }

    [RelayCommand]
    private void NewSetMenu()
    {
        // Clearing the selection makes the next save send a null id.
        SelectedSetMenu = null;
        EditName = string.Empty;
        EditPriceText = string.Empty;
        EditActive = true;
        EditItems.Clear();
        SetMenuError = null;
    }

    [RelayCommand]
    private void EditSetMenu(SetMenuDto? menu)
    {
        if (menu is null) return;
        SelectedSetMenu = menu;
        EditName = menu.Name;
        // With "0.##", 120.00 shows as "120" and 120.456 rounds to two decimals, using the
        // separator from Money.Turkish.
        EditPriceText = menu.PerPersonPrice.ToString("0.##", Money.Turkish);
        EditActive = menu.IsActive;
        EditItems.Clear();
        foreach (var item in menu.Items)
        {
            var label = string.IsNullOrEmpty(item.PortionName)
                ? item.ProductName
                : $"{item.ProductName} ({item.PortionName})";
            EditItems.Add(new SetMenuItemEdit(item.ProductId, item.PortionId, label) { Quantity = item.Quantity });
        }
        SetMenuError = null;
    }

    private Task AddItemAsync(ProductDto product)
    {
        // Setmenü listesi gibi: ürünün ilk porsiyonu alınır, aynı kalem artırılır.
        var portion = product.Portions.OrderBy(p => p.SortOrder).FirstOrDefault();
        // A match needs the same product and the same portion, so a product with no portions only
        // matches lines whose PortionId is null.
        var existing = EditItems.FirstOrDefault(i => i.ProductId == product.Id && i.PortionId == portion?.Id);
        if (existing is not null)
        {
            existing.Quantity += 1;
        }
        else
        {
            // The portion name is added to the label only when the product offers more than one
            // portion.
            var label = portion is not null && product.Portions.Count > 1
                ? $"{product.Name} ({portion.Name})"
                : product.Name;
            EditItems.Add(new SetMenuItemEdit(product.Id, portion?.Id, label));
        }
        // The work is synchronous, but it returns a Task to fit the picker's callback signature.
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void RemoveItem(SetMenuItemEdit? item)
    {
        if (item is not null) EditItems.Remove(item);
    }

    public SetMenuRequest? BuildSetMenuRequest()
    {
        // Any failure returns null (a blank name, an unparsable or non-positive price, or no
        // lines), and the caller shows one combined message.
        if (string.IsNullOrWhiteSpace(EditName) || !Money.TryParse(EditPriceText, out var price) || price <= 0 || EditItems.Count == 0)
            return null;
        return new SetMenuRequest
        {
            Name = EditName.Trim(),
            PerPersonPrice = price,
            IsActive = EditActive,
            Items = EditItems.Select(i => new SetMenuItemRequest
            {
                ProductId = i.ProductId,
                PortionId = i.PortionId,
                Quantity = i.Quantity
            }).ToList()
        };
    }

    [RelayCommand]
    private async Task SaveSetMenuAsync()
    {
        if (!CanWrite) return;
        var request = BuildSetMenuRequest();
        if (request is null) { SetMenuError = "Ad, kişi başı fiyat ve en az bir ürün gerekli."; return; }
        SetMenuError = null;
        // The id is captured before Run so the save targets the menu that was selected when the
        // command started.
        var id = SelectedSetMenu?.Id;
        if (await Run(async ct =>
        {
            var saved = await Ctx.Api.SaveSetMenuAsync(id, request, ct);
            await LoadSetMenusAsync(ct);
            // After reloading, the editor reselects the saved menu from the fresh list and falls
            // back to the returned DTO if that menu is not in the list.
            EditSetMenu(SetMenus.FirstOrDefault(m => m.Id == saved.Id) ?? saved);
        }))
            Saved();
    }

    private void Show(ReservationSettingsDto s)
    {
        DefaultLeadText = s.DefaultLockLeadMinutes.ToString(Money.Turkish);
        NoShowGraceText = s.NoShowGraceMinutes.ToString(Money.Turkish);
        DurationText = s.DurationMinutes.ToString(Money.Turkish);
    }

    /// <summary>Hızlı tercih.</summary>
    [RelayCommand]
    private void SetDefaultLead(object? minutes)
    {
        // A null parameter keeps the current text; otherwise the preset's ToString becomes the new
        // text.
        DefaultLeadText = minutes?.ToString() ?? DefaultLeadText;
    }

    public ReservationSettingsRequest? BuildRequest(out string? problem)
    {
        problem = null;

        // The checks run in this order, and only the first failing one is reported. Null or
        // non-numeric text fails TryParse, while "  45 " trims to 45 and passes.
        if (!int.TryParse(DefaultLeadText?.Trim(), out var lead) || lead < 0 || lead > 720)
        {
            problem = "Kilit süresi 0 ile 720 dakika arasında olmalıdır.";
            return null;
        }
        if (!int.TryParse(NoShowGraceText?.Trim(), out var grace) || grace < 5 || grace > 240)
        {
            problem = "Gelmedi bekleme süresi 5 ile 240 dakika arasında olmalıdır.";
            return null;
        }
        if (!int.TryParse(DurationText?.Trim(), out var duration) || duration < 15 || duration > 480)
        {
            problem = "Masa tutma süresi 15 ile 480 dakika arasında olmalıdır.";
            return null;
        }

        return new ReservationSettingsRequest
        {
            DefaultLockLeadMinutes = lead,
            NoShowGraceMinutes = grace,
            DurationMinutes = duration
        };
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Without write permission, the command returns silently and sets no error.
        if (!CanWrite) return;
        var request = BuildRequest(out var problem);
        if (request is null) { Error = problem; return; }
        Error = null;
        if (await Run(async ct =>
        {
            var s = await Ctx.Api.SaveReservationSettingsAsync(request, ct);
            // The server's returned values overwrite what the user typed.
            Show(s);
        }))
            Saved();
    }

    /// <summary>
    /// The option list is built once per section instance from ReservationTiming.LeadPresets.
    /// </summary>
    public IReadOnlyList<ReservationLeadOption> LeadPresets { get; } =
        ReservationTiming.LeadPresets.Select(m => new ReservationLeadOption(m)).ToList();
}
