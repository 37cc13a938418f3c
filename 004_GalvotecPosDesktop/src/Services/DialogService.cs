/*
 * Opens each dialog by adding its view model to the shared host collection, awaiting the view
 * model's Result task and removing it again, so the view layer can render whatever the host
 * currently holds. Most public methods build a specific dialog view model and pass it through
 * ShowAsync. Several also hand over the API client and this service, letting those dialogs call
 * the backend or open further dialogs on top. The file pickers instead use the modal
 * OpenFileDialog and SaveFileDialog from Microsoft.Win32 and return an already completed task, and
 * CloseAll cancels whatever is open.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Update;
using Galvotec.Pos.Desktop.ViewModels.CallerId;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;
using Microsoft.Win32;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>Dialog servisi — dialog aç, sonuç döndür.</summary>
public sealed class DialogService : IDialogService
{
    /// <summary>
    /// ShowAsync adds and removes entries here, and CloseAll reads it.
    /// </summary>
    private readonly IDialogHost _host;
    /// <summary>
    /// Backend client handed to the dialog view models that load or submit data themselves.
    /// </summary>
    private readonly IPosApi _api;

    public DialogService(IDialogHost host, IPosApi api)
    {
        _host = host;
        _api = api;
    }

    /// <summary>
    /// Adds the dialog to the host and waits until its Result task completes. The finally block
    /// removes it again even when Result is cancelled or faults, so the exception still reaches the
    /// caller while a finished dialog never lingers in the host. A dialog that opens another one
    /// through this service gets a second entry added on top while it stays in the collection.
    /// </summary>
    public async Task<T> ShowAsync<T>(DialogViewModel<T> dialog)
    {
        _host.Dialogs.Add(dialog);
        try { return await dialog.Result; }
        finally { _host.Dialogs.Remove(dialog); }
    }

    public async Task ShowCallerIdSettingsAsync()
    {
        var dialog = new CallerIdSettingsDialogViewModel(_api);
        // Loading is started without awaiting, so the dialog is added to the host right away and
        // fills in its data once the call finishes; the reservation, pre-order, list and
        // reconciliation dialogs below follow the same pattern.
        dialog.LoadAsync();
        await ShowAsync(dialog);
    }

    public Task ShowMessageAsync(string title, string message, bool isError = false) =>
        ShowAsync(new MessageDialogViewModel(title, message, isError));

    public async Task<bool> ConfirmAsync(string title, string message,
        string? okText = null, string? cancelText = null, bool danger = false) =>
        await ShowAsync(new ConfirmDialogViewModel(title, message, okText, cancelText, danger));

    public Task<string?> RequestApprovalAsync(Permission permission, string actionText) =>
        ShowAsync(new ApprovalDialogViewModel(_api, permission, actionText));

    public Task<string?> AskReasonAsync(string title, IReadOnlyList<string> presets, bool required = true) =>
        ShowAsync(new ReasonDialogViewModel(title, presets, required));

    public Task<decimal?> AskAmountAsync(string title, decimal? initial = null, bool allowDecimal = true,
        string? hint = null) =>
        ShowAsync(new AmountDialogViewModel(title, initial, allowDecimal, hint, 2));

    public Task<decimal?> AskWeightAsync(string title, decimal? initial = null, string? hint = null) =>
        ShowAsync(new AmountDialogViewModel(title, initial, allowDecimal: true, hint, 3));

    public Task<string?> AskTextAsync(string title, string? initial = null, int maxLength = 200) =>
        ShowAsync(new TextDialogViewModel(title, initial, maxLength));

    public Task<DiscountRequest?> AskDiscountAsync(string title, decimal grossAmount, decimal? maxPercent) =>
        ShowAsync(new DiscountDialogViewModel(title, grossAmount, maxPercent));

    public Task<AddLineRequest?> PickProductOptionsAsync(ProductDto product, MenuIndex menu) =>
        ShowAsync(new ProductOptionsDialogViewModel(product, menu));

    public Task<AddLineRequest?> PickProductOptionsAsync(ProductDto product, MenuIndex menu,
        ProductOptionsLaunch launch) =>
        ShowAsync(new ProductOptionsDialogViewModel(product, menu, launch));

    public Task<string?> AskNoteAsync(string title, string? current) =>
        ShowAsync(new NoteDialogViewModel(title, current));

    /// <summary>Adisyon kişi sayısı.</summary>
    public async Task<int?> AskGuestAsync(string title, int? current) =>
        await ShowAsync(new GuestDialogViewModel(title, current, 12));

    /// <summary>
    /// Takes a dialog the caller has already built and configured, so this method only hosts it.
    /// </summary>
    public async Task<UpdateReminderChoice?> ShowUpdateReminderAsync(UpdateReminderDialogViewModel dialog) =>
        await ShowAsync(dialog);

    /// <summary>
    /// The wizard receives this service, so it can open further dialogs through the same host while
    /// it stays open.
    /// </summary>
    public Task<LoyaltyCounterTopUpDto?> ShowCounterTopUpAsync(LoyaltyCounterTopUpSettingsDto settings) =>
        ShowAsync(new CounterTopUpWizardViewModel(_api, this, settings));

    /// <summary>Rezervasyon kaydı — yeni veya düzenleme.</summary>
    public async Task<bool> ShowReservationDialogAsync(Guid? tableId = null, Guid? reservationId = null)
    {
        var vm = new ReservationDialogViewModel(_api, this, tableId, reservationId);
        vm.InitializeAsync();
        return await ShowAsync(vm);
    }

    /// <summary>
    /// Unlike the interface default, which builds on PickAsync, this uses a dedicated choice dialog
    /// and supplies the localized cancel text; the result is the chosen index, or null on cancel.
    /// </summary>
    public Task<int?> ChooseAsync(string title, string message, IReadOnlyList<string> choices,
        int primaryIndex = 0, int? dangerIndex = null) =>
        ShowAsync(new ChoiceDialogViewModel(title, message, choices, primaryIndex, dangerIndex,
            Strings.Common_Cancel));

    /// <summary>Rezervasyon için ön sipariş.</summary>
    public async Task<bool> ShowPreOrderAsync(Guid reservationId, int partySize, string customerName)
    {
        var vm = new PreOrderDialogViewModel(_api, this, reservationId, partySize, customerName);
        vm.InitializeAsync();
        return await ShowAsync(vm);
    }

    /// <summary>Rezervasyon listesi.</summary>
    public async Task ShowReservationListAsync()
    {
        var vm = new ReservationListDialogViewModel(_api, this);
        vm.LoadAsync();
        await ShowAsync(vm);
    }

    public async Task<T?> PickAsync<T>(string title, IReadOnlyList<T> items, Func<T, string> text,
        Func<T, string?>? detail = null) where T : class
    {
        // Wraps every item in a PickerItem with its label and an optional detail, which is null
        // when no detail selector is given. The dialog returns the chosen PickerItem or null, and
        // the as-cast unwraps the original object.
        var result = await ShowAsync(new PickerDialogViewModel(title,
            items.Select(i => new PickerItem(i, text(i), detail?.Invoke(i))).ToList(), tiles: false));
        return result?.Item as T;
    }

    public async Task<T?> PickTileAsync<T>(string title, IReadOnlyList<T> items, Func<T, string> text,
        Func<T, string?>? detail = null) where T : class
    {
        // Identical to PickAsync apart from tiles: true.
        var result = await ShowAsync(new PickerDialogViewModel(title,
            items.Select(i => new PickerItem(i, text(i), detail?.Invoke(i))).ToList(), tiles: true));
        return result?.Item as T;
    }

    public Task<CustomerSummaryDto?> PickCustomerAsync(string? initialSearch = null) =>
        ShowAsync(new CustomerPickerDialogViewModel(_api, initialSearch, forAccount: false));

    /// <summary>
    /// The two customer pickers differ only in the forAccount flag.
    /// </summary>
    public Task<CustomerSummaryDto?> PickAccountCustomerAsync(string? initialSearch = null) =>
        ShowAsync(new CustomerPickerDialogViewModel(_api, initialSearch, forAccount: true));

    public Task<OrderSummaryDto?> FindOrderAsync(IReadOnlyList<OrderSummaryDto> orders) =>
        ShowAsync(new OrderSearchDialogViewModel(orders));

    public Task<LoginResponse?> ChangePinAsync(bool forced) =>
        ShowAsync(new ChangePinDialogViewModel(_api, forced));

    public Task ShowShortcutsAsync() =>
        ShowAsync(new ShortcutsDialogViewModel());

    public Task ShowPreviewAsync(string title, string text) =>
        ShowAsync(new PreviewDialogViewModel(title, text));

    public Task<FiscalDocumentRequest?> AskBuyerAsync(FiscalDocumentType type, FiscalDocumentRequest initial) =>
        ShowAsync(new BuyerDialogViewModel(type, initial));

    public Task<ResolveFiscalRecoveryRequest?> ResolveFiscalRecoveryAsync(FiscalRecoveryInfo info) =>
        ShowAsync(new FiscalRecoveryDialogViewModel(info));

    public Task<string?> AskSecretPinAsync(string title, string hint) =>
        ShowAsync(new SecretPinDialogViewModel(title, hint));

    public Task<CupLabelNameChoice?> AskCupLabelNameAsync(string suggestion) =>
        ShowAsync(new CupLabelNameDialogViewModel(suggestion));

    public Task<OrderFiscalCancelResponse?> ShowFiscalCancelAsync(FiscalCancelLaunch launch) =>
        ShowAsync(new FiscalCancelDialogViewModel(_api, this, launch));

    public async Task ShowFiscalReconciliationAsync()
    {
        var vm = new FiscalReconciliationDialogViewModel(_api, this);
        vm.LoadAsync();
        await ShowAsync(vm);
    }

    public Task<string?> PickImageFileAsync()
    {
        var dialog = new OpenFileDialog
        {
            Filter = Strings.Img_Filter,
            CheckFileExists = true,
            Multiselect = false,
        };
        // ShowDialog runs modally on the calling thread, and the answer is wrapped in a completed
        // task. Because it returns bool?, both false and null count as cancel and yield null.
        return Task.FromResult<string?>(dialog.ShowDialog() == true ? dialog.FileName : null);
    }

    public Task<string?> PickOpenFileAsync(string filter)
    {
        // Same pattern as PickImageFileAsync, with the caller's filter string.
        var dialog = new OpenFileDialog
        {
            Filter = filter,
            CheckFileExists = true,
            Multiselect = false,
        };
        return Task.FromResult<string?>(dialog.ShowDialog() == true ? dialog.FileName : null);
    }

    public Task<string?> PickSaveFileAsync(string defaultFileName, string filter)
    {
        // AddExtension appends the filter's extension when the typed name lacks one, and
        // OverwritePrompt makes the dialog ask before an existing file is chosen.
        var dialog = new SaveFileDialog
        {
            Filter = filter,
            FileName = defaultFileName,
            AddExtension = true,
            OverwritePrompt = true,
        };
        return Task.FromResult<string?>(dialog.ShowDialog() == true ? dialog.FileName : null);
    }

    /// <summary>Açık tüm dialogları iptal eder.</summary>
    public void CloseAll()
    {
        // Iterates over a snapshot, because cancelling lets each ShowAsync call reach its finally
        // block and remove its dialog, which could change the collection during enumeration.
        foreach (var dialog in _host.Dialogs.ToList())
            dialog.Cancel();
    }
}
