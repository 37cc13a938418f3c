/*
 * Declares the dialog operations the desktop app calls, with default bodies for many of them. An
 * implementation that supplies its own method overrides the default, as DialogService does for all
 * of them. The defaults apply only to an implementation that leaves a member out. In that case
 * they either fall back to a simpler prompt or return a neutral answer such as null, false or a
 * completed task without showing anything.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Update;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;

namespace Galvotec.Pos.Desktop.Services;

public interface IDialogService
{
    Task ShowMessageAsync(string title, string message, bool isError = false);

    Task<bool> ConfirmAsync(string title, string message,
        string? okText = null, string? cancelText = null, bool danger = false);

    Task<string?> RequestApprovalAsync(Permission permission, string actionText);

    Task<string?> AskReasonAsync(string title, IReadOnlyList<string> presets, bool required = true);

    Task<decimal?> AskAmountAsync(string title, decimal? initial = null, bool allowDecimal = true,
        string? hint = null);

    /// <summary>Gramaj sorar.</summary>
    Task<decimal?> AskWeightAsync(string title, decimal? initial = null, string? hint = null) =>
        AskAmountAsync(title, initial, true, hint);

    Task<string?> AskTextAsync(string title, string? initial = null, int maxLength = 200);

    Task<CupLabelNameChoice?> AskCupLabelNameAsync(string suggestion) =>
        Task.FromResult<CupLabelNameChoice?>(new CupLabelNameChoice(null));

    Task<DiscountRequest?> AskDiscountAsync(string title, decimal grossAmount, decimal? maxPercent);

    Task<AddLineRequest?> PickProductOptionsAsync(ProductDto product, MenuIndex menu);

    Task<AddLineRequest?> PickProductOptionsAsync(ProductDto product, MenuIndex menu, ProductOptionsLaunch launch) =>
        PickProductOptionsAsync(product, menu);

    Task<T?> PickAsync<T>(string title, IReadOnlyList<T> items, Func<T, string> text,
        Func<T, string?>? detail = null) where T : class;

    /// <summary>Karolu (grid) seçici.</summary>
    Task<T?> PickTileAsync<T>(string title, IReadOnlyList<T> items, Func<T, string> text,
        Func<T, string?>? detail = null) where T : class =>
        PickAsync(title, items, text, detail);

    Task<CustomerSummaryDto?> PickCustomerAsync(string? initialSearch = null);

    /// <summary>Yalnız hesabı açık müşterileri listeleyen seçici. <see langword="null"/> = iptal.</summary>
    Task<CustomerSummaryDto?> PickAccountCustomerAsync(string? initialSearch = null) =>
        PickCustomerAsync(initialSearch);

    Task<string?> AskNoteAsync(string title, string? current) =>
        AskTextAsync(title, current, 200);

    async Task<int?> AskGuestAsync(string title, int? current)
    {
        // Asks for a whole number with an empty hint. A cancelled prompt stays null, and any entry
        // is clamped to 0–99 before the cast, so 150 becomes 99 and -3 becomes 0.
        var amount = await AskAmountAsync(title, current, false, "");
        return amount is { } value ? (int)Math.Clamp(value, 0m, 99m) : null;
    }

    Task<UpdateReminderChoice?> ShowUpdateReminderAsync(UpdateReminderDialogViewModel dialog) =>
        Task.FromResult<UpdateReminderChoice?>(UpdateReminderChoice.Later);

    Task<OrderSummaryDto?> FindOrderAsync(IReadOnlyList<OrderSummaryDto> orders) =>
        Task.FromResult<OrderSummaryDto?>(null);

    /// <returns>Seçilen indeks; iptal → null.</returns>
    async Task<int?> ChooseAsync(string title, string message, IReadOnlyList<string> choices,
        int primaryIndex = 0, int? dangerIndex = null)
    {
        // Each choice becomes a ChoiceOption carrying its position, with the primary and danger
        // flags set by index. A null dangerIndex marks none, because comparing an int with a null
        // int? is false. Returning the picked option's Index maps the selection back, so picking
        // the second entry yields 1.
        var picked = await PickAsync(title,
            choices.Select((c, i) => new ChoiceOption(i, c, i == primaryIndex, i == dangerIndex)).ToList(),
            c => c.Text);
        return picked?.Index;
    }

    Task<LoginResponse?> ChangePinAsync(bool forced);

    Task ShowShortcutsAsync();

    /// <summary>Tüm açık dialogları kapatır.</summary>
    void CloseAll();

    Task ShowPreviewAsync(string title, string text);

    Task<FiscalDocumentRequest?> AskBuyerAsync(FiscalDocumentType type, FiscalDocumentRequest initial);

    /// <summary>`null` ⇒ iptal.</summary>
    Task<ResolveFiscalRecoveryRequest?> ResolveFiscalRecoveryAsync(FiscalRecoveryInfo info);

    Task<string?> AskSecretPinAsync(string title, string hint);

    /// <summary>Görsel dosyası seçer; yol döner (iptal → <see langword="null"/>).</summary>
    Task<string?> PickImageFileAsync();

    /// <summary>Herhangi bir dosya seçici — <paramref name="filter"/> = WPF OpenFileDialog formatı
    /// (ör. "JSON (*.json)|*.json"). Görsel filtresi yalnız PickImageFileAsync'te kalır.</summary>
    Task<string?> PickOpenFileAsync(string filter);

    /// <summary>Kaydet diyaloğu: <paramref name="defaultFileName"/> adıyla açılır.</summary>
    Task<string?> PickSaveFileAsync(string defaultFileName, string filter);

    /// <summary>
    /// These remaining defaults show nothing and finish at once with no result, null or false.
    /// </summary>
    Task ShowCallerIdSettingsAsync() => Task.CompletedTask;

    Task<LoyaltyCounterTopUpDto?> ShowCounterTopUpAsync(LoyaltyCounterTopUpSettingsDto settings) =>
        Task.FromResult<LoyaltyCounterTopUpDto?>(null);

    Task<bool> ShowReservationDialogAsync(Guid? tableId = null, Guid? reservationId = null) =>
        Task.FromResult(false);

    Task ShowReservationListAsync() => Task.CompletedTask;

    Task<bool> ShowPreOrderAsync(Guid reservationId, int partySize, string customerName) =>
        Task.FromResult(false);

    Task<OrderFiscalCancelResponse?> ShowFiscalCancelAsync(FiscalCancelLaunch launch) =>
        Task.FromResult<OrderFiscalCancelResponse?>(null);

    Task ShowFiscalReconciliationAsync() => Task.CompletedTask;
}
