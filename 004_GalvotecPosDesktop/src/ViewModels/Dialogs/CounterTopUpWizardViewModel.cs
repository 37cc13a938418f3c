/*
 * Runs a multi-step counter wizard that tops up a loyalty member's balance, driven by the keypad,
 * by scanner text and by Enter. The steps are Amount, then Slip for card payments, then Received,
 * Scan, Verify and Done, with Failed for errors that end the attempt. AdvanceAsync sends control
 * to the handler for the current step, while Back, RescanCode, ChangeAmount and NewTopUp move the
 * wizard backward or reset it. A local PIN and a cloud PIN are collected after the amount step
 * when approval is needed, and both are tied to the amount they were given for. SubmitAsync sends
 * each request under _attemptId, which is kept for retries of the same amount and replaced when an
 * attempt must count as new; most entry points return early while IsBusy is set.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

public sealed partial class CounterTopUpWizardViewModel : DialogViewModel<LoyaltyCounterTopUpDto>
{
    /// <summary>
    /// Ekranda okunma süresi; Enter bu kadar beklemeden hesap açılmaz. Testler
    /// `= default` ile sıfırlatır.
    /// </summary>
    internal static TimeSpan EnterGuard { get; set; } = TimeSpan.FromMilliseconds(700);

    /// <summary>
    /// Used for four server calls: the cash session check, the member lookup, creating the top-up
    /// and reprinting it.
    /// </summary>
    private readonly IPosApi _api;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Sent as AttemptId. Handlers that must start a fresh attempt replace it; retries that may
    /// repeat the same attempt keep it.
    /// </summary>
    private Guid _attemptId = Guid.NewGuid();
    /// <summary>
    /// The amount last sent under _attemptId. It starts at 0 and FromAmountAsync rejects amounts of
    /// 0 or less, so the first submit always creates a new id. Example: submitting 150 makes a new
    /// id and stores 150, a retry at 150 keeps that id, and an edit to 200 makes another new id.
    /// </summary>
    private decimal _attemptAmount;
    /// <summary>
    /// Sent as the second argument of CreateLoyaltyCounterTopUpAsync, and only when NeedsApprovals
    /// is true.
    /// </summary>
    private string? _localPin;
    /// <summary>
    /// Sent as ManagerPin in the request, and only when NeedsApprovals is true.
    /// </summary>
    private string? _cloudPin;
    /// <summary>
    /// The Amount at which both PINs were collected. OnAmountEdited and EnsureApprovalsAsync
    /// compare it with the current Amount.
    /// </summary>
    private decimal _approvedAmount;
    /// <summary>
    /// Set after the server demands approval. It keeps NeedsApprovals true whatever the threshold
    /// says, until NewTopUp or ChangeAmount clears it.
    /// </summary>
    private bool _approvalsForced;
    /// <summary>
    /// UTC time at which a lookup succeeded. HandleKey measures Enter presses in the Verify step
    /// from this moment against EnterGuard.
    /// </summary>
    private DateTimeOffset _verifyShownAt;
    /// <summary>
    /// The value handed to Close. It stays null until a top-up succeeds, so cancelling earlier
    /// returns null and closing after Done returns the completed top-up.
    /// </summary>
    private LoyaltyCounterTopUpDto? _result;

    /// <summary>
    /// Wires keypad submission, keypad text edits and IsBusy changes into the wizard state. None of
    /// these handlers is detached in this class.
    /// </summary>
    public CounterTopUpWizardViewModel(
        IPosApi api,
        IDialogService dialogs,
        LoyaltyCounterTopUpSettingsDto settings)
        : base(Strings.TopUp_Title)
    {
        _api = api;
        _dialogs = dialogs;
        Settings = settings;

        // Enter = "bu ekranı geçtim". İzinli tuş basmak sipariş/para akışına
        // hiçbir zaman girmez; yanlış Enter ya backend'in Idempotency-Key'iyle
        // aynı hesabı döndürür ya da görünür hatadır.
        Keypad.Submitted += (_, _) =>
        {
            // Only the Amount step reacts to the keypad's own submit event; in later steps, Enter
            // arrives through HandleKey instead.
            if (Step == CounterTopUpStep.Amount)
            {
                _ = AdvanceAsync();
            }
        };

        // Onaylar ile karta yazılan tutar aynı olmak zorunda: tutar oynanırsa PIN'ler atılır.
        Keypad.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(KeypadModel.Text))
            {
                // Every text change re-evaluates the computed amount and may drop approvals that
                // no longer match it.
                OnAmountEdited();
            }
        };

        // CanLookup meşgul durumuna bağlı: meşgul durumu değişince yeniden bildirilir.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsBusy))
            {
                // CanLookup is a computed property, so a change to IsBusy does not notify it
                // automatically.
                OnPropertyChanged(nameof(CanLookup));
            }
        };
    }

    /// <summary>
    /// Supplies the minimum and maximum amount, the approval threshold and whether card payment is
    /// allowed.
    /// </summary>
    public LoyaltyCounterTopUpSettingsDto Settings { get; }

    // ---------- navigasyon ----------

    public bool IsAmountStep => Step == CounterTopUpStep.Amount;

    public bool IsSlipStep => Step == CounterTopUpStep.Slip;

    public bool IsReceivedStep => Step == CounterTopUpStep.Received;

    public bool IsScanStep => Step == CounterTopUpStep.Scan;

    public bool IsVerifyStep => Step == CounterTopUpStep.Verify;

    public bool IsDoneStep => Step == CounterTopUpStep.Done;

    public bool IsFailedStep => Step == CounterTopUpStep.Failed;

    /// <summary>
    /// Each step change raises all seven Is*Step flags so the view can switch panels.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAmountStep), nameof(IsSlipStep), nameof(IsReceivedStep), nameof(IsScanStep), nameof(IsVerifyStep), nameof(IsDoneStep), nameof(IsFailedStep))]
    private CounterTopUpStep _step;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCard), nameof(IsCash), nameof(ReceivedText))]
    private CounterTopUpMethod _method = CounterTopUpMethod.Cash;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReceivedText))]
    private string _slipRef = string.Empty;

    /// <summary>
    /// Built up character by character by HandleText in the Scan step; the limit there is 512
    /// characters.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TokenDisplay), nameof(CanLookup))]
    private string _token = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MemberText), nameof(MemberBalanceText), nameof(TokenExpiryText))]
    private LoyaltyMemberDto? _member;

    /// <summary>
    /// True when the result of a submit is unknown, either from a network error or timeout or from
    /// loyalty_offline. Succeeded and NewTopUp clear it.
    /// </summary>
    [ObservableProperty]
    private bool _isUncertain;

    /// <summary>
    /// Set only by Succeeded and ReprintAsync, and cleared by NewTopUp. Every Done* text is derived
    /// from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(
        DoneAmountText), nameof(DoneMemberText), nameof(DoneBalanceText),
        nameof(HasBonus), nameof(BonusText),
        nameof(HasPoints), nameof(PointsText),
        nameof(ReceiptText),
        nameof(IsPrinted), nameof(PrintText),
        nameof(CashReminderText), nameof(HasCashReminder))]
    private LoyaltyCounterTopUpDto? _completed;

    [ObservableProperty]
    private string? _info;

    [ObservableProperty]
    private string? _failureText;

    /// <summary>
    /// Holds the amount the user types; its Value feeds Amount.
    /// </summary>
    public KeypadModel Keypad { get; } = new(true, 10, 2);

    public bool IsCash => Method == CounterTopUpMethod.Cash;

    public bool IsCard => Method == CounterTopUpMethod.Card;

    public bool AllowCard => Settings.AllowCard;

    /// <summary>
    /// A missing keypad value becomes 0, which FromAmountAsync reports as an invalid amount.
    /// </summary>
    public decimal Amount => Money.Round(Keypad.Value ?? 0m);

    public string AmountText => Money.Format(Amount);

    public string LimitsText => string.Format(
        Strings.TopUp_Limits, Money.Format(Settings.MinAmount), Money.Format(Settings.MaxAmount), Money.Format(Settings.ManagerThreshold));

    /// <summary>
    /// Tokens longer than 12 characters are shown as a count message rather than the raw text. For
    /// example, a 40-character scan shows the count 40, while a 10-character entry is shown as
    /// typed.
    /// </summary>
    public string TokenDisplay => Token.Length == 0
        ? Strings.TopUp_ScanEmpty
        : Token.Length > 12
            ? string.Format(Strings.TopUp_ScanRead, Token.Length)
            : Token;

    /// <summary>
    /// Sorgu GET olduğu için tek başına güvenli. Sorgu koşarken Enter zaten
    /// meşgul sebebiyle yutulur.
    /// </summary>
    public bool CanLookup => Token.Trim().Length >= 8 && !IsBusy;

    /// <summary>
    /// True when the threshold rule requires approval for the current Amount, or when the server
    /// has forced approval for this attempt.
    /// </summary>
    public bool NeedsApprovals => CounterTopUpRules.RequiresApproval(Amount, Settings.ManagerThreshold) || _approvalsForced;

    public string? ApprovalNotice => NeedsApprovals ? Strings.TopUp_ApprovalNeeded : null;

    /// <summary>
    /// Needs both PINs; holding only one does not count.
    /// </summary>
    public bool HasApprovals => _localPin != null && _cloudPin != null;

    /// <summary>
    /// Amount and the texts built from it are computed properties, so they are raised by hand on
    /// every keypad edit.
    /// </summary>
    private void OnAmountEdited()
    {
        OnPropertyChanged(nameof(Amount));
        OnPropertyChanged(nameof(AmountText));
        OnPropertyChanged(nameof(NeedsApprovals));
        OnPropertyChanged(nameof(ApprovalNotice));
        OnPropertyChanged(nameof(ReceivedText));

        // Example: PINs approved at 500 are cleared as soon as the keypad reads 501, so they can
        // never be sent with a different amount.
        if (HasApprovals && _approvedAmount != Amount)
        {
            ClearApprovals();
        }
    }

    /// <summary>
    /// Card payments also show the trimmed slip reference; cash payments show only the amount.
    /// </summary>
    public string ReceivedText => IsCard
        ? string.Format(Strings.TopUp_ReceivedCard, AmountText, SlipRef.Trim())
        : string.Format(Strings.TopUp_ReceivedCash, AmountText);

    public string MemberText => Member is null
        ? string.Empty
        : string.Format(Strings.Loy_Member, Member.DisplayName, Member.MaskedPhone);

    public string MemberBalanceText => Member is null
        ? string.Empty
        : string.Format(Strings.TopUp_VerifyBalance, Money.Format(Member.Balance));

    /// <summary>
    /// Shows the token expiry in local time as HH:mm:ss, formatted with Money.Turkish.
    /// </summary>
    public string TokenExpiryText => Member is null
        ? string.Empty
        : string.Format(Strings.Loy_TokenValidUntil, Member.TokenExpiresAt.ToLocalTime().ToString("HH:mm:ss", Money.Turkish));

    public string VerifyAmountText => string.Format(Strings.TopUp_VerifyAmount, AmountText);

    public string DoneAmountText => Completed is null
        ? string.Empty
        : string.Format(Strings.TopUp_DoneAmount, Money.Format(Completed.Amount));

    public string DoneMemberText => Completed is null
        ? string.Empty
        : string.Format(Strings.TopUp_DoneMember, Completed.MemberDisplayName ?? "-");

    /// <summary>
    /// Empty when the server sent no BalanceAfter.
    /// </summary>
    public string DoneBalanceText => Completed?.BalanceAfter is { } balance
        ? string.Format(Strings.TopUp_DoneBalance, Money.Format(balance))
        : string.Empty;

    /// <summary>
    /// The bonus and points lines are shown only when their values are above zero.
    /// </summary>
    public bool HasBonus => Completed is { BonusGranted: > 0 };

    public string BonusText => Completed is null
        ? string.Empty
        : string.Format(Strings.TopUp_DoneBonus, Money.Format(Completed.BonusGranted));

    public bool HasPoints => Completed is { PointsEarned: > 0 };

    public string PointsText => Completed is null
        ? string.Empty
        : string.Format(Strings.TopUp_DonePoints, Completed.PointsEarned.ToString("0.##", Money.Turkish));

    public string ReceiptText => Completed is null
        ? string.Empty
        : string.Format(Strings.TopUp_DoneReceipt, Completed.ReceiptNo);

    public bool IsPrinted => Completed is { PrintCount: > 0 };

    public string PrintText => IsPrinted ? Strings.TopUp_DonePrinted : Strings.TopUp_DoneNotPrinted;

    /// <summary>
    /// Shown only for cash top-ups.
    /// </summary>
    public bool HasCashReminder => Completed is { Method: CounterTopUpMethod.Cash };

    public string CashReminderText => Completed is null
        ? string.Empty
        : string.Format(Strings.TopUp_DoneCashReminder, Money.Format(Completed.Amount));

    public string NotFiscalText => Strings.TopUp_NotFiscalNote;

    /// <summary>Enter burayı çağırır: bulunulan adımı bir sonrakine geçirir.</summary>
    public Task AdvanceAsync()
    {
        if (IsBusy)
        {
            return Task.CompletedTask;
        }

        return Step switch
        {
            CounterTopUpStep.Amount => FromAmountAsync(),
            CounterTopUpStep.Slip => FromSlipAsync(),
            CounterTopUpStep.Received => ConfirmReceivedAsync(),
            CounterTopUpStep.Scan => LookupAsync(),
            CounterTopUpStep.Verify => SubmitAsync(),
            _ => CloseAsync(),
        };
    }

    /// <summary>
    /// Fire-and-forget; any step error ends up in Error rather than being thrown here.
    /// </summary>
    public override void Accept()
    {
        _ = AdvanceAsync();
    }

    [RelayCommand]
    private Task NextAsync()
    {
        return AdvanceAsync();
    }

    /// <summary>
    /// After a success this still returns the completed top-up, because _result is already set.
    /// </summary>
    public override void Cancel()
    {
        ClearSecrets();
        Close(_result);
    }

    private Task CloseAsync()
    {
        ClearSecrets();
        Close(_result);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task CloseWizardAsync()
    {
        return CloseAsync();
    }

    /// <summary>
    /// Checks run in this order: positive amount, then the configured range, then whether card is
    /// allowed, then the open cash session for cash. Example: with a minimum of 50 and a maximum of
    /// 5000, an amount of 20 stops at the range error.
    /// </summary>
    private async Task FromAmountAsync()
    {
        Error = null;

        var amount = Amount;
        if (amount <= 0)
        {
            Error = Strings.Amount_Invalid;
            return;
        }

        if (amount < Settings.MinAmount || amount > Settings.MaxAmount)
        {
            Error = string.Format(Strings.TopUp_AmountRange, Money.Format(Settings.MinAmount), Money.Format(Settings.MaxAmount));
            return;
        }

        if (IsCard && !Settings.AllowCard)
        {
            Error = Strings.TopUp_CardDisabled;
            return;
        }

        // Açık kasa olmadan yazılan nakit, kasada görünmez: satışın kapısı aynı olmalı.
        if (IsCash && !await CashSessionOpenAsync())
        {
            Error = Strings.TopUp_CashSessionNeeded;
            return;
        }

        // Card payments need a slip reference before approvals are collected.
        if (IsCard)
        {
            Step = CounterTopUpStep.Slip;
            return;
        }

        // Cash skips the Slip step and goes straight to approvals.
        await ToReceivedAsync();
    }

    private async Task FromSlipAsync()
    {
        Error = null;
        if (string.IsNullOrWhiteSpace(SlipRef))
        {
            Error = Strings.TopUp_SlipRequired;
            return;
        }

        await ToReceivedAsync();
    }

    /// <summary>
    /// IsBusy stays set while the PIN dialogs are open, so Enter is ignored. The step moves to
    /// Received only when approvals succeed or are not needed.
    /// </summary>
    private async Task ToReceivedAsync()
    {
        IsBusy = true;
        try
        {
            // PIN'ler tutardan SONRA alınır. Vazgeçilirse hesap hiç yazılmaz
            // (GET yok, mutasyon yok) — geri gidilip tekrar denenir.
            if (!await EnsureApprovalsAsync())
            {
                return;
            }
        }
        finally
        {
            IsBusy = false;
        }

        Step = CounterTopUpStep.Received;
    }

    /// <summary>Onaylar tutara bağlı; tutar değiştiyse eskileri geçersiz.</summary>
    private async Task<bool> EnsureApprovalsAsync()
    {
        // Amounts below the threshold with no forced approval need no PINs.
        if (!NeedsApprovals)
        {
            return true;
        }

        // Reuses PINs collected for this same amount, for example after going Back and then
        // forward again.
        if (HasApprovals && _approvedAmount == Amount)
        {
            return true;
        }

        Error = null;
        // An existing local PIN is kept, so only the cloud PIN is asked for.
        var local = _localPin ?? await _dialogs.RequestApprovalAsync(Permission.RefundPayment, Strings.TopUp_ApprovalAction);
        if (local is null)
        {
            ClearApprovals();
            Error = Strings.TopUp_ApprovalCancelled;
            return false;
        }

        // The hint shows the amount and the threshold when the threshold rule applies; when
        // approval was forced by the server, the generic hint is used.
        var cloud = await _dialogs.AskSecretPinAsync(
            Strings.TopUp_CloudPinTitle,
            CounterTopUpRules.RequiresApproval(Amount, Settings.ManagerThreshold)
                ? string.Format(Strings.TopUp_CloudPinHint, Money.Format(Amount), Money.Format(Settings.ManagerThreshold))
                : Strings.TopUp_CloudPinHintGeneric);
        if (cloud is null)
        {
            ClearApprovals();
            Error = Strings.TopUp_ApprovalCancelled;
            return false;
        }

        // The PINs are stored only when both were given, together with the amount they approve.
        _localPin = local;
        _cloudPin = cloud;
        _approvedAmount = Amount;
        OnPropertyChanged(nameof(HasApprovals));
        return true;
    }

    /// <summary>
    /// Cancellation propagates to the caller; any other failure lets the flow continue.
    /// </summary>
    private async Task<bool> CashSessionOpenAsync()
    {
        try
        {
            var session = await _api.GetCurrentCashSessionAsync();
            // A null session, or one that is not open, counts as closed.
            return session is { Status: CashSessionStatus.Open };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            /*
             * Kasa sorgulanamadı: yüklemeyi tıkayamayız — nakit bağını
             * backend kendisi denetler; burada yalnız ön kontrol yapılır.
             */
            return true;
        }
    }

    /// <summary>
    /// Each entry into Scan starts from an empty token and no member.
    /// </summary>
    private Task ConfirmReceivedAsync()
    {
        Error = null;
        ResetScan();
        Step = CounterTopUpStep.Scan;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Requires at least 8 characters after trimming, the same rule CanLookup uses.
    /// </summary>
    private async Task LookupAsync()
    {
        var text = Token.Trim();
        if (text.Length < 8)
        {
            Error = Strings.TopUp_ScanTooShort;
            return;
        }

        IsBusy = true;
        Error = null;
        try
        {
            var member = await _api.LookupLoyaltyMemberAsync(new LoyaltyMemberLookupRequest { QrToken = text });
            Member = member;
            // Okunma zamanı: Enter bundan önce doğrulamaya geçirmez (EnterGuard).
            _verifyShownAt = DateTimeOffset.UtcNow;
            // VerifyAmountText is computed, so it is raised by hand before the Verify panel
            // appears.
            OnPropertyChanged(nameof(VerifyAmountText));
            Step = CounterTopUpStep.Verify;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Token = string.Empty; // eski token tutulmaz: tekrar okutma bekle
            // A loyalty-specific message is preferred; otherwise the general translation of the
            // error is used.
            Error = (ex is ApiException api ? LoyaltyMessages.For(api.Code, api.Detail) : null)
                    ?? ErrorTranslator.Translate(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Does nothing without a looked-up member, which happens when Enter reaches Verify without a
    /// lookup.
    /// </summary>
    private async Task SubmitAsync()
    {
        if (Member is null)
        {
            return;
        }

        IsBusy = true;
        Error = null;
        // The backend answers a known attempt id with the amount first sent under it, so a changed
        // amount is sent as a new attempt.
        if (_attemptAmount != Amount)
        {
            _attemptId = Guid.NewGuid();
            _attemptAmount = Amount;
        }

        // PaymentRef is sent only for card payments, and ManagerPin only when approvals are
        // needed.
        var request = new LoyaltyCounterTopUpRequest
        {
            QrToken = Token.Trim(),
            Amount = Amount,
            Method = Method,
            PaymentRef = IsCard ? SlipRef.Trim() : null,
            AttemptId = _attemptId,
            ManagerPin = NeedsApprovals ? _cloudPin : null,
        };

        try
        {
            var result = await _api.CreateLoyaltyCounterTopUpAsync(request, NeedsApprovals ? _localPin : null);
            Succeeded(result);
        }
        catch (ApiException ex)
        {
            // Errors from the server with a code are routed by that code. HandleFailureAsync runs
            // inside this try block, so IsBusy stays set while its dialogs are open.
            await HandleFailureAsync(ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException)
        {
            /*
             * Cevap yolda kaybolmuş olabilir; aynı attemptId tekrarı backend'de
             * çoğaltmaz. Önemli ayrım: bu "ödeme alınmadı" değil, "ödeme alındı
             * mı bilmiyorum". UI bunu ayrı söylemek zorunda.
             */
            IsUncertain = true;
            // The attempt id is kept, so rescanning and resubmitting the same amount repeats the
            // same attempt.
            ResetScan();
            Error = Strings.TopUp_OfflineRetry;
            Step = CounterTopUpStep.Scan;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Other errors also return to Scan and keep the attempt id; cancellation propagates,
            // but the finally block still clears IsBusy.
            ResetScan();
            Error = ErrorTranslator.Translate(ex);
            Step = CounterTopUpStep.Scan;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Stores the result for Close, then drops the PINs and the token.
    /// </summary>
    private void Succeeded(LoyaltyCounterTopUpDto dto)
    {
        _result = dto;
        Completed = dto;
        IsUncertain = false;
        ClearSecrets();
        ResetScan();
        Info = null;
        Step = CounterTopUpStep.Done;
    }

    /// <summary>
    /// Token errors are checked before the specific codes, so they take priority over every case in
    /// the switch.
    /// </summary>
    private async Task HandleFailureAsync(ApiException ex)
    {
        var message = LoyaltyMessages.For(ex.Code, ex.Detail)
                      ?? ErrorTranslator.Translate(ex);

        // Token hatasında yeni attemptId ile tekrar okutulur.
        if (CounterTopUpRules.IsTokenError(ex.Code))
        {
            _attemptId = Guid.NewGuid();
            ResetScan();
            Error = string.Format(Strings.TopUp_TokenRetry, message);
            Step = CounterTopUpStep.Scan;
            return;
        }

        switch (ex.Code)
        {
            // Handled the same way as a network failure: the attempt id is kept and the outcome is
            // marked uncertain.
            case "loyalty_offline":
                IsUncertain = true;
                ResetScan();
                Error = Strings.TopUp_OfflineRetry;
                Step = CounterTopUpStep.Scan;
                return;

            // Only the cloud PIN is dropped and asked for again. The local PIN stays, and a new
            // attempt id is used.
            case "loyalty_manager_pin_invalid":
                _cloudPin = null;
                _attemptId = Guid.NewGuid();
                ResetScan();
                var stayed = await AskCloudPinAgainAsync(message);
                if (stayed)
                {
                    Error = Strings.TopUp_PinAgain;
                    Step = CounterTopUpStep.Scan;
                    return;
                }

                ClearApprovals();
                Error = Strings.TopUp_ApprovalCancelled;
                Step = CounterTopUpStep.Amount;
                return;

            case "loyalty_topup_approval_required":
                // Sunucu eşiği UI'ı aştı (farklı yapılandırma): bir kez daha iste;
                // yine olmazsa tutar adımına dön.
                _approvalsForced = true;
                // Both PINs are cleared; because the forced flag is now set, EnsureApprovalsAsync
                // asks for each one again.
                ClearApprovals();
                _attemptId = Guid.NewGuid();
                ResetScan();
                OnPropertyChanged(nameof(NeedsApprovals));
                if (!await EnsureApprovalsAsync())
                {
                    Step = CounterTopUpStep.Amount;
                    return;
                }

                Error = Strings.TopUp_ApprovalAgain;
                Step = CounterTopUpStep.Scan;
                return;

            // Only the local approval is renewed; the cloud PIN and the attempt id stay unchanged.
            case "approval_invalid":
            case "approval_required":
                _localPin = null;
                ResetScan();
                var again = await _dialogs.RequestApprovalAsync(Permission.RefundPayment, Strings.TopUp_ApprovalAction);
                if (again is null)
                {
                    ClearApprovals();
                    Error = Strings.TopUp_ApprovalCancelled;
                    Step = CounterTopUpStep.Amount;
                    return;
                }

                _localPin = again;
                Error = Strings.TopUp_LocalApprovalAgain;
                Step = CounterTopUpStep.Scan;
                return;

            // Returns to Amount with the attempt id unchanged, so the cash session can be opened
            // and the top-up retried.
            case "cash_session_required":
                ResetScan();
                Error = Strings.TopUp_CashSessionNeeded;
                Step = CounterTopUpStep.Amount;
                return;

            default:
                // Kalan hatalar denemeyi bitirir: yeni attemptId zorunlu.
                _attemptId = Guid.NewGuid();
                ResetScan();
                // Shown on the Failed step; from there, Back or ChangeAmount returns to Amount.
                FailureText = message + "\n\n" + Strings.TopUp_FailedReturn;
                Step = CounterTopUpStep.Failed;
                return;
        }
    }

    /// <summary>
    /// Shows the rejection reason before reopening the PIN dialog. On cancel it returns false and
    /// leaves _cloudPin null for the caller to clear.
    /// </summary>
    private async Task<bool> AskCloudPinAgainAsync(string reason)
    {
        Error = reason;
        var pin = await _dialogs.AskSecretPinAsync(Strings.TopUp_CloudPinTitle, Strings.TopUp_CloudPinHintGeneric);
        if (pin is null)
        {
            return false;
        }

        _cloudPin = pin;
        OnPropertyChanged(nameof(HasApprovals));
        return true;
    }

    /// <summary>
    /// Card selection is ignored when card is not allowed; FromAmountAsync checks the same setting
    /// again.
    /// </summary>
    [RelayCommand]
    private void SelectMethod(CounterTopUpMethod method)
    {
        if (method == CounterTopUpMethod.Card && !Settings.AllowCard)
        {
            return;
        }

        Method = method;
    }

    /// <summary>
    /// The PINs and the attempt id are kept, so going forward again at the same amount reuses them.
    /// Amount and Done have no previous step.
    /// </summary>
    [RelayCommand]
    private void Back()
    {
        if (IsBusy)
        {
            return;
        }

        Error = null;
        switch (Step)
        {
            case CounterTopUpStep.Slip:
                Step = CounterTopUpStep.Amount;
                break;

            case CounterTopUpStep.Received:
                // Cash payments never visit Slip, so they step back straight to Amount.
                Step = IsCard ? CounterTopUpStep.Slip : CounterTopUpStep.Amount;
                break;

            case CounterTopUpStep.Scan:
                Step = CounterTopUpStep.Received;
                break;

            case CounterTopUpStep.Verify:
                // Okunan token atılır; kod yeniden okutulur.
                ResetScan();
                Step = CounterTopUpStep.Scan;
                break;

            case CounterTopUpStep.Failed:
                Step = CounterTopUpStep.Amount;
                break;
        }
    }

    /// <summary>
    /// Drops the current token and member, and returns to Scan from any step.
    /// </summary>
    [RelayCommand]
    private void RescanCode()
    {
        if (IsBusy)
        {
            return;
        }

        Error = null;
        ResetScan();
        Step = CounterTopUpStep.Scan;
    }

    [RelayCommand]
    private void ClearToken()
    {
        Token = string.Empty;
    }

    [RelayCommand]
    private Task LookupNowAsync()
    {
        return IsBusy ? Task.CompletedTask : LookupAsync();
    }

    /// <summary>
    /// Needs a completed top-up; the reprint call uses its Id.
    /// </summary>
    [RelayCommand]
    private async Task ReprintAsync()
    {
        if (Completed is not { } current || IsBusy)
        {
            return;
        }

        IsBusy = true;
        Error = null;
        try
        {
            var result = await _api.ReprintLoyaltyCounterTopUpAsync(current.Id);
            // Yeni kayıt açılmaz: reprint yalnız baskı özetini değiştirir.
            Completed = result;
            // Keeps the dialog's return value in line with the latest print summary.
            _result = Completed;
            Info = Strings.TopUp_Reprinted;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Error = ErrorTranslator.Translate(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Resets every input, flag and text back to a fresh cash top-up and uses a new attempt id.
    /// </summary>
    [RelayCommand]
    private void NewTopUp()
    {
        if (IsBusy)
        {
            return;
        }

        ClearSecrets();
        _attemptId = Guid.NewGuid();
        _approvalsForced = false;
        IsUncertain = false;
        Keypad.Clear();
        Method = CounterTopUpMethod.Cash;
        SlipRef = string.Empty;
        ResetScan();
        Completed = null;
        Info = null;
        Error = null;
        FailureText = null;
        Step = CounterTopUpStep.Amount;
    }

    /// <summary>
    /// Keeps the method, the slip reference and the typed amount, but drops the approvals, the
    /// forced flag and the attempt id.
    /// </summary>
    [RelayCommand]
    private void ChangeAmount()
    {
        if (IsBusy)
        {
            return;
        }

        ClearApprovals();
        _attemptId = Guid.NewGuid();
        _approvalsForced = false;
        FailureText = null;
        Error = null;
        Step = CounterTopUpStep.Amount;
    }

    /// <summary>
    /// USB okuyucu klavyeyle yazar + Enter: okunan kod sihirbazın içinde
    /// yakalanır, ana POS ekranına düşmez.
    /// </summary>
    public override bool HandleText(string text)
    {
        // Text is consumed only in the Amount, Scan and Verify steps; returning false passes it on
        // to the caller.
        switch (Step)
        {
            case CounterTopUpStep.Amount:
                return Keypad.HandleText(text);

            // Returns true even when the text is ignored, so scanner input never reaches anything
            // outside the wizard.
            case CounterTopUpStep.Scan:
                // Token'lar ASCII'dir; kontrol karakterleri token'a eklenmez.
                if (text.Length == 0 || char.IsControl(text[0]))
                {
                    return false;
                }

                // Sorgu koşarken okunan token değiştirilmez.
                if (!IsBusy && Token.Length + text.Length <= 512)
                {
                    Token += text;
                }

                return true;

            // Text arriving while the member is shown is swallowed, so the token cannot change
            // before submitting.
            case CounterTopUpStep.Verify:
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Sihirbaz kabuğun sanal NumPad'i değil KENDİ tuş akışını besler (bkz.
    /// <see cref="HandleText"/>): Rakam/Nokta/Geri/Temizle/Onayla ve Enter burada
    /// işlenir.
    /// </summary>
    public override bool HandleKey(Key key)
    {
        // Back, Escape and Enter have step-specific meanings; other keys go to the base handling.
        switch (Step)
        {
            case CounterTopUpStep.Amount:
                return Keypad.HandleKey(key) || base.HandleKey(key);

            case CounterTopUpStep.Scan:
                // Backspace removes one character and is always consumed. Escape is consumed only
                // when there is text to clear.
                if (key == Key.Back)
                {
                    if (Token.Length > 0)
                    {
                        Token = Token[..^1];
                    }

                    return true;
                }

                if (key == Key.Escape && Token.Length > 0)
                {
                    Token = string.Empty;
                    return true;
                }

                // Enter sorguyu başlatır; sorgu (GET) zaten güvenli.
                if (key == Key.Enter)
                {
                    _ = AdvanceAsync();
                    return true;
                }

                return base.HandleKey(key);

            case CounterTopUpStep.Verify:
                // Example: with EnterGuard at 700 ms, an Enter 300 ms after the member appeared is
                // swallowed without submitting, while one at 800 ms submits. With a zero guard,
                // any Enter submits.
                if (key == Key.Enter)
                {
                    // Okunma anından önce hesap açılmaz.
                    if (DateTimeOffset.UtcNow - _verifyShownAt >= EnterGuard)
                    {
                        _ = AdvanceAsync();
                    }

                    return true;
                }

                return base.HandleKey(key);

            default:
                return base.HandleKey(key);
        }
    }

    /// <summary>
    /// Used whenever a token must be scanned again, so a stale member is never shown next to a new
    /// token.
    /// </summary>
    private void ResetScan()
    {
        Token = string.Empty;
        Member = null;
    }

    /// <summary>
    /// Resets the approved amount to 0 and raises HasApprovals, so the view updates.
    /// </summary>
    private void ClearApprovals()
    {
        _localPin = null;
        _cloudPin = null;
        _approvedAmount = 0;
        OnPropertyChanged(nameof(HasApprovals));
    }

    /// <summary>
    /// Unlike ResetScan, this leaves Member as it is.
    /// </summary>
    private void ClearSecrets()
    {
        ClearApprovals();
        Token = string.Empty;
    }
}
