/*
 * Offers sales without a table (take-away, delivery, quick sale), admin shortcuts, function-key
 * shortcuts and the accept, reject and seen actions of the QR table-request board. Choices that
 * open an order check the session's OrderCreate permission, and each no-table choice is a record
 * that carries the delegate to await after the tile picker returns. The request actions call the
 * API through RunAsync and capture the returned DTO in a local. On success they merge that DTO
 * into the request center held in _qr, which the other part of this class reads for tile badges
 * and the filtered board.
 */
using System.Windows.Input;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.QrMenu;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// Masasız satış akışları, yönetim kısayolları ve QR istek paneli.
/// </summary>
public sealed partial class FloorViewModel
{
    /// <summary>
    /// Built in the constructor from the page context; CanTopUp only mirrors its CanUse flag.
    /// </summary>
    public CounterTopUpAccessModel TopUpAccess { get; }

    public bool CanTopUp => TopUpAccess.CanUse;

    /// <summary>Sipariş açma yetkisi; yoksa paket ve hızlı satış sunulmaz.</summary>
    public bool CanOrder => Ctx.Session.Has(Permission.OrderCreate);

    /// <summary>
    /// The picker shows each choice's Text as the tile title and its Hint, the shortcut key label,
    /// beneath it.
    /// </summary>
    [RelayCommand]
    private async Task ChooseNoTableSaleAsync()
    {
        var choice = await Ctx.Dialogs.PickTileAsync(
            "Masasız satış",
            NoTableChoices(),
            c => c.Text,
            c => c.Hint);
        // Dismissing the picker yields null, so nothing runs.
        if (choice is not null)
            await choice.Run();
    }

    [RelayCommand]
    private void OpenFloorMore() => IsFloorMoreOpen = true;

    /// <summary>
    /// The "more" panel is closed first, and the top-up command runs only when its CanExecute
    /// allows, so a disabled command is a silent no-op.
    /// </summary>
    [RelayCommand]
    private void OpenTopUpFromMore()
    {
        IsFloorMoreOpen = false;
        if (TopUpAccess.OpenCommand.CanExecute(null))
            TopUpAccess.OpenCommand.Execute(null);
    }

    /// <summary>
    /// Both shortcuts share the generic helper; only the section type differs.
    /// </summary>
    [RelayCommand] private Task SetupFloorAsync() => OpenAdminSectionAsync<FloorAdminSection>();
    [RelayCommand] private Task SetupMenuAsync() => OpenAdminSectionAsync<MenuAdminSection>();

    /// <summary>Yönetim sayfasını açıp istenen bölümü seçer.</summary>
    private async Task OpenAdminSectionAsync<TSection>() where TSection : AdminSection
    {
        // Navigation is awaited first so CurrentPage is the admin page when the section is looked
        // up; if it is another page or has no section of that type, the selection is left
        // unchanged.
        await Ctx.Navigator.ToAdminAsync();
        if (Ctx.Navigator.CurrentPage is AdminViewModel admin &&
            admin.Sections.OfType<TSection>().FirstOrDefault() is { } section)
            admin.SelectedSection = section;
    }

    [RelayCommand] private Task OpenDeliveryAsync() => Ctx.Navigator.ToDeliveryAsync();

    /// <summary>
    /// A null parameter does nothing; only the id and type are passed, so the other context fields
    /// keep their defaults.
    /// </summary>
    [RelayCommand]
    private Task OpenOrderAsync(OrderSummaryDto? order)
    {
        if (order is null)
            return Task.CompletedTask;
        return Ctx.Navigator.ToOrderAsync(new OrderContext
        {
            OrderId = order.Id,
            Type = order.Type
        });
    }

    /// <summary>Hızlı satış: masasız paket — masaya kaydolmaz.</summary>
    [RelayCommand]
    private Task QuickSaleAsync()
    {
        // This check also guards the F9 shortcut, which calls this method directly instead of
        // going through the picker's filtered list.
        if (!CanOrder)
            return Task.CompletedTask;
        // No TableId is set, and QuickSale is what separates this from the plain take-away opened
        // by NewTakeAwayAsync.
        return Ctx.Navigator.ToOrderAsync(new OrderContext
        {
            Type = OrderType.TakeAway,
            QuickSale = true
        });
    }

    /// <summary>Yeni paket sipariş.</summary>
    [RelayCommand]
    private Task NewTakeAwayAsync()
    {
        if (!CanOrder)
            return Task.CompletedTask;
        return Ctx.Navigator.ToOrderAsync(new OrderContext
        {
            Type = OrderType.TakeAway
        });
    }

    /// <summary>
    /// Only bare keys are handled: Ctrl+F5, for example, returns false and is left to other
    /// handlers. Returning true marks the key as consumed even though the started work is not
    /// awaited.
    /// </summary>
    public override bool HandleShortcut(Key key, ModifierKeys modifiers)
    {
        if (modifiers != ModifierKeys.None)
            return false;
        switch (key)
        {
            case Key.F5:
                // The handler is synchronous, so the task is discarded and true is returned at
                // once.
                _ = LoadAsync();
                return true;
            case Key.F9:
                _ = QuickSaleAsync();
                return true;
            case Key.F3:
                _ = NewTakeAwayAsync();
                return true;
            default:
                return false;
        }
    }

    public bool CanSetupFloor => Ctx.Session.Has(Permission.ManageFloor);
    /// <summary>
    /// Each shortcut needs the same permission the admin page asks before it adds the section it
    /// opens: ManageFloor for the floor, ManageMenu for the menu.
    /// </summary>
    public bool CanSetupMenu => Ctx.Session.Has(Permission.ManageMenu);

    /// <summary>
    /// The order is take-away, delivery, quick sale. Delivery is always added, so a user without
    /// OrderCreate sees only the delivery tile.
    /// </summary>
    internal IReadOnlyList<NoTableChoice> NoTableChoices()
    {
        var options = new List<NoTableChoice>();
        if (CanOrder)
            options.Add(new(Strings.Floor_TakeAway, "F3", NewTakeAwayAsync));
        // Delivery runs through OpenDeliveryCommand rather than the private method, so it follows
        // that command's execution path.
        options.Add(new(Strings.Floor_Delivery, "F10", () => OpenDeliveryCommand.ExecuteAsync(null)));
        if (CanOrder)
            options.Add(new(Strings.Floor_QuickSale, "F9", QuickSaleAsync));
        return options;
    }

    /// <summary>
    /// Pairs the tile text, the shortcut hint and the action to await once picked.
    /// </summary>
    internal sealed record NoTableChoice(string Text, string Hint, Func<Task> Run);

    // -------------------------------------------------------------------
    // Masa istekleri: kabul, ret, gördüm.
    // -------------------------------------------------------------------

    /// <summary>Olay ve liste durumu <see cref="QrRequestCenter"/>'dadır.</summary>
    public QrRequestCenter? QrRequests => _qr;

    /// <summary>İstek altyapısı hazır mı.</summary>
    public bool QrRequestsAvailable => _qr?.Available ?? false;

    /// <summary>"İstekleri göster" ile açıldığı masa; <c>null</c> ise tüm masalar.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RequestsTitle), nameof(IsTableFiltered))]
    private TableTileViewModel? _requestTable;

    /// <summary>
    /// Both this and RequestsTitle are re-announced through NotifyPropertyChangedFor whenever
    /// RequestTable changes.
    /// </summary>
    public bool IsTableFiltered => RequestTable is not null;
    public string RequestsTitle => RequestTable is { } table
        ? QrRequestTexts.TableTitle(table.Name)
        : "Masa istekleri";

    /// <summary>Pano boş mu.</summary>
    public bool RequestsEmpty => VisibleRequests.Count == 0;

    /// <summary>
    /// Re-filters at once, so switching between one table and all tables updates the board from the
    /// current snapshot.
    /// </summary>
    partial void OnRequestTableChanged(TableTileViewModel? value) => FilterRequests();

    /// <summary>
    /// Masa menüsüne istek maddesini ekler — açık isteği olan masada en üste,
    /// diğerlerinde en alta.
    /// </summary>
    private IReadOnlyList<TableMenuItem> WithQrItems(IReadOnlyList<TableMenuItem> items, TableTileViewModel tile)
    {
        // Without request infrastructure the same list instance is returned unchanged.
        if (!QrRequestsAvailable)
            return items;

        // Copies into a new list so the caller's list is not modified.
        var withItem = items.ToList();
        var label = tile.HasRequest
            ? $"İstekleri göster ({tile.RequestCount})"
            : "İstekleri göster";
        // For a tile with 2 open requests the item reads "İstekleri göster (2)" and goes in at
        // index 0; with none it is appended at the end. The item carries the OrderCreate
        // permission.
        withItem.Insert(tile.HasRequest ? 0 : withItem.Count,
            new TableMenuItem(TableMenuAction.ShowRequests, label, Permission.OrderCreate));
        return withItem;
    }

    /// <summary>
    /// Kabul eder; sunucunun döndürdüğü istek kaydı panoya işlenir.
    /// </summary>
    [RelayCommand]
    private async Task AcceptRequestAsync(QrRequestItem? item)
    {
        // Accepting needs CanDecide and a request center; otherwise the call does nothing.
        if (item is null || !item.CanDecide || _qr is null)
            return;

        // RunAsync only reports success, so the server's record is captured through this local.
        QrTableRequestDto? dto = null;
        var ok = await RunAsync(async ct =>
        {
            dto = await Ctx.Api.AcceptQrRequestAsync(item.Id, new QrRequestAcceptRequest(), ct);
        });
        // On failure nothing is applied and no message is shown.
        if (!ok)
            return;
        // A null response still leads to the success message below.
        if (dto is not null)
            _qr.Apply(dto);
        RequestMessage = "Sipariş adisyona eklendi ve mutfağa gönderildi.";
    }

    /// <summary>
    /// Reddeder — sipariş reddinde sebep sorulur, istek reddinde sorulmaz.
    /// </summary>
    [RelayCommand]
    private async Task RejectRequestAsync(QrRequestItem? item)
    {
        // Rejecting needs only IsOpen, a looser condition than the CanDecide that accepting
        // requires.
        if (item is null || !item.IsOpen || _qr is null)
            return;

        // Only order requests ask for a reason; other requests are sent with a null reason.
        var reason = item.IsOrder
            ? await Ctx.Dialogs.AskReasonAsync("Ret sebebi (misafire gösterilir)", QrRequestTexts.RejectReasons, required: false)
            : null;
        // Sipariş reddinde sebep seçilmezse vazgeçilir.
        if (item.IsOrder && reason is null)
            return;

        QrTableRequestDto? dto = null;
        var ok = await RunAsync(async ct =>
        {
            dto = await Ctx.Api.RejectQrRequestAsync(item.Id, new QrRequestRejectRequest { Reason = reason }, ct);
        });
        if (!ok)
            return;
        if (dto is not null)
            _qr.Apply(dto);
    }

    [RelayCommand]
    private async Task SeeRequestAsync(QrRequestItem? item)
    {
        // Marking a request as seen needs CanSee, and unlike accepting it sets no message.
        if (item is null || !item.CanSee || _qr is null)
            return;

        QrTableRequestDto? dto = null;
        var ok = await RunAsync(async ct =>
        {
            dto = await Ctx.Api.MarkQrRequestSeenAsync(item.Id, ct);
        });
        if (!ok)
            return;
        if (dto is not null)
            _qr.Apply(dto);
    }

}
