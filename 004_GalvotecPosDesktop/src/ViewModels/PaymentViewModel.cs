/*
 * Holds the payment-screen state for one order: totals, the chosen payment type, split and line
 * selection, the fiscal-device wait, the document type and buyer, loyalty data and the
 * cash-session prompt. Initialize only stores the order id and quick-sale flag, so the order is
 * loaded elsewhere before the bound properties fill. Before a card sale,
 * ConfirmBankEodBeforeCardAsync checks the bank end-of-day status once per instance and caches the
 * answer in _bankEodChecked. The fiscal-wait fields drive the elapsed-time text and the abort
 * command. License-backed properties pass through to _license and fall back to empty values when
 * it is null.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Realtime;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.ViewModels.Admin;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class PaymentViewModel : PageViewModel, ITextInputTarget
{
    /// <summary>
    /// Once true, the end-of-day check returns true at once with no API call; every path that
    /// returns true sets it, and the failed retry path leaves it false so the next card attempt
    /// asks again.
    /// </summary>
    bool _bankEodChecked;

    /// <summary>Kartlı satıştan önce banka gün sonunun alınıp alınmadığını sorar; alınmamışsa uyarır.
    /// false = gün sonu alınmak istendi ama alınamadı.</summary>
    internal async Task<bool> ConfirmBankEodBeforeCardAsync()
    {
        if (_bankEodChecked) return true;
        BankEodStatusDto status;
        // Only the listed exception kinds count as "could not check" and let the sale go on; any
        // other exception propagates out and leaves the flag false.
        try { status = await Ctx.Api.GetBankEodStatusAsync(PageToken); }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TimeoutException
                                    or TaskCanceledException or NotSupportedException)
        {
            // Denetlenemedi (eski sürüm, ağ) — satışı engelleme.
            _bankEodChecked = true;
            return true;
        }
        // No pending end-of-day means nothing to warn about, so the result is cached and the sale
        // proceeds.
        if (!status.Pending) { _bankEodChecked = true; return true; }
        // A missing business date shows as "-" in the message instead of failing the format.
        string date = status.BusinessDate?.ToString("dd.MM.yyyy", Money.Turkish) ?? "-";
        string message = string.Format(Money.Turkish,
            status.Supported
                ? "{0} günü banka gün sonu alınamadı. Kartlı satıştan önce alın; alınmazsa Pavo kartı reddedebilir (\"banka gün sonu istiyor\")."
                : "{0} günü banka gün sonu alınamadı. Kartlı satıştan önce yazarkasa cihazından alın.",
            date);
        // Short-circuit order matters: when the device cannot run end-of-day from here, no confirm
        // dialog is shown, only a message. When it can, a "continue anyway" answer also falls into
        // this block, and both cases let the sale go on.
        if (!status.Supported ||
            !await Ctx.Dialogs.ConfirmAsync("Banka gün sonu alınmamış", message, "Şimdi al", "Yine de devam"))
        {
            if (!status.Supported)
                await Ctx.Dialogs.ShowMessageAsync("Banka gün sonu alınmamış", message);
            _bankEodChecked = true;
            return true;
        }
        // The retry runs through RunAsync with a busy text; its boolean result decides success. On
        // false, the method returns false and leaves the flag unset so a later card attempt
        // prompts again.
        if (await RunAsync(async ct =>
            {
                await Ctx.Api.RetryBankEodAsync(ct);
            }, "Banka gün sonu alınıyor…"))
        {
            _bankEodChecked = true;
            Info = "Banka gün sonu alındı.";
            return true;
        }
        return false;
    }

    readonly IRealtimeService _realtime;
    Guid _orderId;
    bool _quickSale;
    IdempotencyToken? _loyaltyAttempt;

    CancellationTokenSource? _loyaltyWait;
    CancellationTokenSource? _okcTicker;
    /// <summary>
    /// May be null; every license-backed property below guards with ?. and falls back to false or
    /// null.
    /// </summary>
    readonly ILicenseState _license;

    public bool FiscalLinkClosed => _license?.FiscalLinkClosed ?? false;

    public string FiscalLinkClosedText => "Yazarkasa bağlantınız kapalı. Mali fişi yazarkasanızdan kesmeniz zorunludur.";

    public string? FiscalDeviceWarning => _license?.FiscalDeviceWarning;

    public string? FiscalLinkNotice => _license?.FiscalLinkNotice;

    public string FiscalLinkDismissText => "Anladım";

    [RelayCommand]
    void DismissFiscalLinkNotice() => _license?.DismissFiscalLinkNotice();

    /// <summary>
    /// Stores the target only and loads nothing, so callers must load the order separately after
    /// this call.
    /// </summary>
    public void Initialize(Guid orderId, bool quickSale)
    {
        _orderId = orderId;
        _quickSale = quickSale;
    }

    /// <summary>
    /// Uses the table name, or the order type's display name when there is no table, together with
    /// the order number; without an order it shows the generic title.
    /// </summary>
    public override string Title => Order is not null
        ? string.Format(Strings.Pay_TitleWithOrder, Order.TableName ?? DisplayNames.Of(Order.Type), Order.OrderNo)
        : Strings.Pay_Title;

    public IReadOnlyList<MealCardType> MealCards { get; }

    public IReadOnlyList<decimal> Banknotes => PaymentMath.Banknotes;

    public KeypadModel Keypad { get; }

    public ObservableCollection<PaymentDto> Payments { get; }

    public ObservableCollection<SplitPartViewModel> SplitParts { get; }

    public ObservableCollection<SelectableLineViewModel> SelectableLines { get; }

    /// <summary>
    /// Changing the order raises change notifications for Title and CompletedButtonText, which are
    /// computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("Title", "CompletedButtonText")]
    OrderDto? _order;

    [ObservableProperty]
    decimal _total;

    [ObservableProperty]
    decimal _paid;

    [ObservableProperty]
    decimal _balance;

    /// <summary>
    /// The Is* flags and ShowEarn are derived from the selected type, so each change re-notifies
    /// all of them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("IsCash", "IsMealCard", "IsOnAccount", "IsAppBalance", "IsCard", "ShowEarn")]
    PaymentType _selectedType = PaymentType.Cash;

    [ObservableProperty]
    MealCardType? _selectedMealCard;

    [ObservableProperty]
    CustomerSummaryDto? _selectedCustomer;

    [ObservableProperty]
    string? _qrToken;

    [ObservableProperty]
    decimal _amountToPay;

    [ObservableProperty]
    decimal _change;

    [ObservableProperty]
    bool _canPay;

    [ObservableProperty]
    string? _validationMessage;

    [ObservableProperty]
    IReadOnlyList<decimal> _quickCash = [];

    decimal _quickCashFor;

    [ObservableProperty]
    string? _info;

    [ObservableProperty]
    string? _cardDeclinedText;

    [ObservableProperty]
    [NotifyPropertyChangedFor("IsSplitting", "IsSplitByItems", "ShowSplitParts", "SelectedItemsText")]
    SplitKind _split = SplitKind.None;

    [ObservableProperty]
    int _splitCount = 2;

    [ObservableProperty]
    SplitPartViewModel? _selectedPart;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpenFiscalSettings))]
    bool _fiscalPending;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpenFiscalSettings))]
    bool _fiscalSetupNeeded;

    /// <summary>Kasa açık değil — ödemeden önce kasa açılmalı.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpenCashSession))]
    bool _cashSessionNeeded;

    [ObservableProperty]
    string? _fiscalPendingText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsRecovery))]
    string? _fiscalRecoveryText;

    [ObservableProperty]
    bool _isCompleted;

    [ObservableProperty]
    decimal _lastChange;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FiscalReceiptLabel))]
    string? _fiscalReceiptNo;

    [ObservableProperty]
    bool _okcWaiting;

    /// <summary>Yazarkasa beklemesinin geçen saniyesi.</summary>
    [ObservableProperty]
    int _okcElapsedSeconds;

    [ObservableProperty]
    string? _okcWaitText;

    /// <summary>Yazarkasa beklemesinin faz metni.</summary>
    [ObservableProperty]
    string? _okcPhaseText;

    /// <summary>Yazarkasa beklemesinin üst sınırı (sn).</summary>
    [ObservableProperty]
    int _okcMaxSeconds = 90;

    /// <summary>Cihaz kart okuması bekliyor — süre aşılınca sonuç cihazdan sorgulanır.</summary>
    bool _okcCardWait;

    public string OkcElapsedText
    {
        get
        {
            // Strictly greater than the limit: with a limit of 90, second 90 still shows the
            // normal counter and second 91 switches to the "card time expired, querying device"
            // text. This applies only while a card read is awaited.
            if (_okcCardWait && OkcElapsedSeconds > OkcMaxSeconds)
                return string.Format("Kart süresi doldu; sonuç cihazdan sorgulanıyor ({0} sn). Yeni satış yapmayın.", OkcElapsedSeconds);
            return string.Format(Strings.Okc_Elapsed, OkcElapsedSeconds, OkcMaxSeconds);
        }
    }

    public string OkcAbortText => "Vazgeç (Esc)";
    bool _okcAbortRunning;
    string? _okcAbortNote;   // vazgeçme yolunun kullanıcıya dönük son notu

    [RelayCommand]
    async Task AbortOkcAsync()
    {
        // The _okcAbortRunning flag blocks a second abort while one is in flight; without a wait
        // or an order the command does nothing.
        if (!OkcWaiting || Order is null || _okcAbortRunning) return;
        _okcAbortRunning = true;
        // Phase text and the abort note are assigned together so the note keeps the last
        // user-facing abort status.
        OkcPhaseText = _okcAbortNote = "Vazgeçme gönderiliyor…";
        try
        {
            // The server's reply message replaces the "sending" text. A cancellation leaves the
            // "sending" text in place, because that catch is empty.
            var result = await Ctx.Api.AbortFiscalPaymentAsync(Order.Id, PageToken);
            OkcPhaseText = _okcAbortNote = result.Message;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Any other failure tells the user the abort was not delivered and that the sale
            // result is still being queried.
            OkcPhaseText = _okcAbortNote = "Vazgeçme iletilemedi. Satışın sonucu sorgulanıyor; yeni satış yapmayın.";
        }
        finally
        {
            // Reset in finally so a failed or cancelled abort can be retried.
            _okcAbortRunning = false;
        }
    }

    [ObservableProperty]
    string? _otherDeviceFiscalText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInvoice))]
    FiscalDocumentType _documentType = FiscalDocumentType.Receipt;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BuyerSummary))]
    FiscalDocumentRequest? _buyer;

    [ObservableProperty]
    string? _documentWarning;

    (Guid OrderId, FiscalDocumentType Type)? _documentChoice;

    /// <summary>
    /// Requires both an unopened cash session and permission to attempt opening a shift.
    /// </summary>
    public bool CanOpenCashSession => CashSessionNeeded && Ctx.Session.CanAttempt(Permission.OpenShift);

    [RelayCommand]
    async Task OpenCashSessionAsync()
    {
        if (!CanOpenCashSession) return;
        // A cancelled amount dialog yields no value and ends the command before any API call.
        if (await Ctx.Dialogs.AskAmountAsync("Açılış nakdi", 0m, true) is not { } amount) return;
        await RunAsync(async ct =>
        {
            // Opening goes through the approval runner, which supplies a PIN to the API call. When
            // the result is not Completed, the flag and info text stay as they were.
            var result = await Ctx.Approvals.RunAsync<CashSessionDto>(Permission.OpenShift, Strings.Cash_Open,
                pin => Ctx.Api.OpenCashSessionAsync(new OpenCashSessionRequest { OpeningCash = amount }, pin, ct));
            if (!result.Completed) return;
            CashSessionNeeded = false;
            Info = "Kasa açıldı; ödemeyi alabilirsiniz.";
        });
        // Runs after RunAsync so the deposit is reapplied only once the session is actually open
        // and a deposit warning exists.
        if (!CashSessionNeeded && DepositWarning is not null)
            await ApplyDepositAsync();
    }

    /// <summary>
    /// All three must hold: a fiscal result pending, setup needed, and the settings permission.
    /// </summary>
    public bool CanOpenFiscalSettings => FiscalPending && FiscalSetupNeeded
                                         && Ctx.Session.Has(Permission.ManageSettings);

    [RelayCommand]
    Task OpenFiscalSettingsAsync() =>
        Ctx.Navigator.ToAdminSectionAsync<ConnectionsAdminSection>(s => s.SelectedTab = "fiscal");

    public bool NeedsRecovery => FiscalRecoveryText is not null;

    /// <summary>Yazarkasa fiş no etiketi.</summary>
    public string FiscalReceiptLabel => FiscalReceiptNumbering.NumberLabel(FiscalReceiptNo);

    /// <summary>Yazarkasa beklemesinin üst sınırı.</summary>
    public int OkcTimeoutSeconds => OkcMaxSeconds;

    /// <summary>Fiş dışında bir belge türü seçili mi.</summary>
    public bool IsInvoice => DocumentType != FiscalDocumentType.Receipt;

    /// <summary>
    /// Records the order id with its current document type; with no order the choice is cleared to
    /// null.
    /// </summary>
    void RememberDocumentChoice() =>
        _documentChoice = Order is null ? null : (Order.Id, Order.DocumentType);

    /// <summary>Alıcının vergi/TC kimlik numarası maskeli gösterilir.</summary>
    public string? BuyerSummary => Buyer is null ? null : $"{Buyer.BuyerName} · {Mask(Buyer.BuyerTaxId)}";

    /// <summary>
    /// Null, empty or fewer than five characters are returned unchanged. Otherwise the first two
    /// and last two characters are kept and the middle is starred, for example an 11-character
    /// "12345678901" becomes "12*******01" (11 − 4 = 7 stars).
    /// </summary>
    static string? Mask(string? id)
        => string.IsNullOrEmpty(id) || id.Length < 5 ? id : id[..2] + new string('*', id.Length - 4) + id[^2..];

    // ---- Loyalty ----

    [ObservableProperty]
    bool _loyaltyAvailable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LockedCaption), nameof(LockedBody))]
    LoyaltyStatusDto? _loyaltyStatus;

    /// <summary>
    /// Starts as a completed task so awaiting it before any refresh returns at once.
    /// </summary>
    internal System.Threading.Tasks.Task LastLoyaltyRefresh { get; private set; } = System.Threading.Tasks.Task.CompletedTask;

    [ObservableProperty]
    LoyaltyMemberDto? _member;

    [ObservableProperty]
    string? _loyaltyError;

    [ObservableProperty]
    bool _loyaltyPending;

    [ObservableProperty]
    string? _loyaltyPendingText;

    [ObservableProperty]
    int _loyaltySecondsLeft;

    [ObservableProperty]
    string? _earnQr;

    [ObservableProperty]
    string? _rewardCode;

    Guid? _pendingTx;
    DateTimeOffset? _pendingExpires;

    readonly object _pendingGate = new();

    [ObservableProperty]
    decimal _taxTotal;

    /// <summary>
    /// Null when no member is attached, so the view can hide the member line.
    /// </summary>
    public string? MemberText => Member is null
        ? null
        : string.Format(Strings.Loy_Member, Member.DisplayName, Member.MaskedPhone);

    // ---- Lines & manual split ----

    [ObservableProperty]
    bool _earnExpanded;

    Task? _itemSelection;
    bool _bulkSelecting;
    bool _paying;
    int _itemSelectionVersion;
    readonly object _itemSelectionGate = new();

    [ObservableProperty]
    string? _depositWarning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RetryFiscalButtonText))]
    bool _depositCoversAll;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EInvoiceTip))]
    bool _eInvoiceAvailable;

    readonly Services.CustomerDisplay.ICustomerDisplayFeed _display;

    /// <summary>
    /// Fixed captions for the three states in which app-balance payment is unavailable: module off,
    /// service not connected, and service unreachable.
    /// </summary>
    public const string AppBalanceLockedTitle = "QR / Kod ile öde";
    public const string AppBalanceLockedCaption = "Sadakat ek modülü";
    public const string AppBalanceLockedBody = "Müşteri, Pelrito uygulamasındaki bakiyesiyle QR ya da kodla öder. Bu ödeme türü Sadakat ek modülüyle açılır (Yönetim → Modüller).";
    public const string AppBalanceNotConnectedCaption = "Bağlantı kurulmamış";
    public const string AppBalanceNotConnectedBody = "Sadakat modülü açık, ancak bu kasa sadakat servisine bağlı değil. Yönetim → Bağlantılar → Sadakat sekmesinden kasa cihaz anahtarını girip bağlantıyı açın.";
    public const string AppBalanceOfflineCaption = "Servise ulaşılamıyor";
    public const string AppBalanceOfflineBody = "Sadakat servisine şu anda ulaşılamıyor. İnternet bağlantısını kontrol edin; bu arada nakit ya da kartla devam edebilirsiniz.";

    [ObservableProperty]
    bool _methodChoiceRequired;

    bool _suppressSplitRebuild;
    long _lastPayFinishedAt;
    PaymentType? _lastPaySignature;
    readonly IMenuService _menu;

    /// <summary>
    /// Changing the list re-notifies the two refund properties derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("HasPendingLoyaltyRefund", "PendingLoyaltyRefundText")]
    IReadOnlyList<LoyaltyTransactionDto>? _pendingLoyaltyRefunds;

    string? _loyaltyRefundKey;
}
