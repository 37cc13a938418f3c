/*
 * Runs a dialog that cancels a fiscal payment on an order. The user picks a reason and supplies
 * receipt proof, or marks the cancel as without receipt. The view model then collects a loyalty
 * PIN and an approval PIN through the dialog service and calls the API's fiscal-cancel endpoint.
 * Step moves from Form to Waiting while the call runs, then to Done, to Failed, or back to Form,
 * and the Is* flags mirror it for the view. A submit that gets no server answer keeps its request,
 * PIN and idempotency token in _inFlight so the next submit resends exactly the same data.
 * ErrorText turns server error codes into user text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>
/// Pavo ÖKC ödeme-iptali: gerekçe seçilir, karekod okuyucuyla fiş okutulur (ya da belge numarası elle
/// yazılır) → Pavo iptali yapılir → adisyon yeniden acilir.
/// </summary>
public sealed partial class FiscalCancelDialogViewModel : DialogViewModel<OrderFiscalCancelResponse>
{
    private readonly IPosApi _api;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Set only by ShowDone. Finish passes it to Close, so a dialog closed from Form or Failed
    /// returns null.
    /// </summary>
    private OrderFiscalCancelResponse? _response;
    /// <summary>
    /// Holds the request, approval PIN and idempotency token of a submit that got no answer; it is
    /// null otherwise. While it is set, SubmitCoreAsync skips both PIN prompts and resends the
    /// stored request, so form edits made afterwards are not sent.
    /// </summary>
    private (OrderFiscalCancelRequest, string, IdempotencyToken)? _inFlight;

    /// <summary>
    /// FocusProof depends on IsForm, so it is notified here too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsForm), nameof(IsWaiting), nameof(IsDone), nameof(IsFailed), nameof(FocusProof))]
    private FiscalCancelStep _step;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOtherReason), nameof(ReasonDetailLabel))]
    private string? _selectedReason;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FocusProof), nameof(ShowWithoutReceiptWarning), nameof(WithoutReceiptNotice))]
    private bool _withoutReceipt;

    /// <summary>
    /// Raised by CountAsync on each tick and reset to 0 at the start of every submit.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ElapsedText))]
    private int _elapsedSeconds;

    [ObservableProperty]
    private string? _doneMessage;

    [ObservableProperty]
    private string? _giveCashText;

    [ObservableProperty]
    private string? _loyaltyRefundedText;

    [ObservableProperty]
    private string? _loyaltyPendingText;

    [ObservableProperty]
    private bool _hasCardRefund;

    [ObservableProperty]
    private bool _markedWithoutReceipt;

    [ObservableProperty]
    private string? _failureText;

    [ObservableProperty]
    private string _reasonDetail = string.Empty;

    [ObservableProperty]
    private string _receiptProof = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<string> _reversals = Array.Empty<string>();

    /// <summary>Son gönderimin görevi.</summary>
    public Task SubmitTask { get; private set; } = Task.CompletedTask;

    public FiscalCancelDialogViewModel(IPosApi api, IDialogService dialogs, FiscalCancelLaunch launch)
        : base($"Fiş iptali · adisyon #{launch.OrderNo}")
    {
        _api = api;
        _dialogs = dialogs;
        Launch = launch;
        // Voided payments are left out. Each remaining payment becomes one line with its display
        // name, formatted amount and effect text.
        Payments = launch.Check.Payments
            .Where(p => !p.IsVoided)
            .Select(p => new FiscalCancelLine(DisplayNames.Of(p.Type), Money.Format(p.Amount), PavoTexts.PaymentEffect(p.Type)))
            .ToList();
    }

    public FiscalCancelLaunch Launch { get; }

    public FiscalCancelCheckDto Check => Launch.Check;

    /// <summary>Hazır gerekçeler.</summary>
    public IReadOnlyList<string> ReasonPresets => PavoTexts.ReasonPresets;

    public IReadOnlyList<FiscalCancelLine> Payments { get; }

    public string AmountText => Money.Format(Check.Amount);

    /// <summary>
    /// Falls back to SaleKey when the check has no document number.
    /// </summary>
    public string DocumentText => Check.DocumentNo ?? Check.SaleKey;

    public string TableText => Launch.TableName;

    public bool IsForm => Step == FiscalCancelStep.Form;

    public bool IsWaiting => Step == FiscalCancelStep.Waiting;

    public bool IsDone => Step == FiscalCancelStep.Done;

    public bool IsFailed => Step == FiscalCancelStep.Failed;

    /// <summary>
    /// Exact match on the "Diğer" preset. When it is selected, ComposeReason requires at least 3
    /// characters of detail.
    /// </summary>
    public bool IsOtherReason => SelectedReason == "Diğer";

    public string ReasonDetailLabel => IsOtherReason
        ? "Açıklama (\"Diğer\" için zorunlu)"
        : "Açıklama (isteğe bağlı)";

    public bool RequiresProof => Check.RequiresReceiptProof;

    public string ProofHint => RequiresProof
        ? "Fişteki karekodu barkod okuyucuyla okutun ya da belge numarasını yazın."
        : "Fiş kanıtı bu işletmede zorunlu değil; varsa yine de okutun.";

    /// <summary>
    /// The proof field takes focus only on the form step, and not once the without-receipt option
    /// is ticked.
    /// </summary>
    public bool FocusProof => IsForm && !WithoutReceipt;

    /// <summary>
    /// The warning shows only when proof is required. Without that requirement the option has no
    /// effect, as BuildRequest also shows.
    /// </summary>
    public bool ShowWithoutReceiptWarning => RequiresProof && WithoutReceipt;

    public string WithoutReceiptNotice => Check.CanCancelWithoutReceipt
        ? "Fişsiz iptal gün sonu raporunda ayrıca işaretlenir ve patrona bildirilir. Yalnız müşteri fişi gerçekten getiremiyorsa kullanın."
        : "Fişsiz iptal gün sonu raporunda ayrıca işaretlenir ve patrona bildirilir. Yalnız müşteri fişi gerçekten getiremiyorsa kullanın. Bu seçeneği yalnız \"Fişsiz Pavo iptali\" yetkisi olan kişi (patron) onaylayabilir: onay PIN'ini o girmeli.";

    public bool RequiresOwner => Check.RequiresOwnerApproval;

    public string? OwnerText => Check.RequiresOwnerApproval
        ? $"Patron onayı gerekiyor: {Check.OwnerApprovalReason ?? "-"}. Onay PIN'ini Yönetici girmeli."
        : null;

    /// <summary>
    /// Drives WaitText. Voided card payments do not count.
    /// </summary>
    public bool HasCard => Check.Payments.Any(p => !p.IsVoided && p.Type == PaymentType.CreditCard);

    /// <summary>
    /// When true, SubmitCoreAsync first asks for the loyalty PIN.
    /// </summary>
    public bool HasAppBalance => Check.Payments.Any(p => !p.IsVoided && p.Type == PaymentType.AppBalance);

    /// <summary>
    /// Reads "Yeniden dene" while a request is kept for resending. SubmitCoreAsync raises the
    /// change when it stores the request and again in finally.
    /// </summary>
    public string SubmitText => _inFlight is null ? "Fişi iptal et" : "Yeniden dene";

    [RelayCommand]
    private void ChooseReason(string? reason)
    {
        SelectedReason = reason;
        Error = null;
    }

    partial void OnReceiptProofChanged(string value) => Error = null;

    partial void OnWithoutReceiptChanged(bool value) => Error = null;

    /// <summary>Pavo'ya giden gerekçe: "Diğer" seçiliyse açıklamanın kendisi (en az 3 harf), aksi halde seçilen
    /// gerekçe ve varsa açıklaması.</summary>
    public string? ComposeReason()
    {
        // Trace: "Diğer" with detail "  ab " trims to "ab" (2 characters) and gives null. A preset
        // "X" with detail "y" gives "X: y". A preset with empty detail gives the preset alone.
        // Every result is capped at 200 characters.
        string? detail = ReasonDetail.Trim();
        if (SelectedReason is null) return null;
        if (IsOtherReason) return detail.Length >= 3 ? Trim(detail) : null;
        return Trim(detail.Length > 0 ? $"{SelectedReason}: {detail}" : SelectedReason);
    }

    /// <summary>Gerekçeyi en fazla 200 karaktere kısaltır.</summary>
    private static string Trim(string s) => Limit(s, 200);

    /// <summary>
    /// Keeps the first max characters; a 250-character reason becomes its first 200.
    /// </summary>
    private static string Limit(string s, int max) => s.Length <= max ? s : s[..max];

    internal string? Validate()
    {
        // The checks run in order and only the first problem is returned: missing reason, then
        // too-short "Diğer" detail, then missing proof when proof is required and the
        // without-receipt option is off.
        if (SelectedReason is null) return "İptal sebebini seçin.";
        if (ComposeReason() is null) return "\"Diğer\" seçildi: sebebi kısaca yazın (en az 3 harf).";
        return RequiresProof && !WithoutReceipt && string.IsNullOrWhiteSpace(ReceiptProof)
            ? "Müşterinin fişini okutun ya da belge numarasını yazın. Fiş yoksa \"Fiş yok\" seçeneğini kullanın."
            : null;
    }

    /// <summary>
    /// Called only after Validate passes, so ComposeReason is non-null here. Whitespace-only proof
    /// is sent as null, other proof is trimmed and capped at 1000 characters. WithoutReceipt is
    /// sent as true only when the check requires proof.
    /// </summary>
    internal OrderFiscalCancelRequest BuildRequest(string? loyaltyPin) => new()
    {
        Reason = ComposeReason()!,
        ReceiptProof = string.IsNullOrWhiteSpace(ReceiptProof) ? null : Limit(ReceiptProof.Trim(), 1000),
        WithoutReceipt = RequiresProof && WithoutReceipt,
        LoyaltyManagerPin = loyaltyPin,
        PaymentId = Launch.PaymentId
    };

    /// <summary>
    /// Never below 30: an expected 12 seconds shows as 30, and 90 stays 90.
    /// </summary>
    public int MaxSeconds => Math.Max(30, Check.ExpectedMaxSeconds);

    public string ElapsedText => $"{ElapsedSeconds} / {MaxSeconds} sn";

    public string WaitText => HasCard
        ? "Kartlı ödeme var: istenirse kartı Pavo'da okutun."
        : "Pavo ekranında ödeme özeti açılırsa iptali orada onaylayın; pencere kapanmadan cihaz başka işlem almaz.";

    public OrderFiscalCancelResponse? Response => _response;

    /// <summary>
    /// Form submits and Done or Failed close the dialog. Waiting ignores Accept, so a running call
    /// cannot be sent twice. The submit task is stored in SubmitTask, not awaited here.
    /// </summary>
    public override void Accept()
    {
        switch (Step)
        {
            case FiscalCancelStep.Form:
                SubmitAsync();
                break;
            case FiscalCancelStep.Done:
            case FiscalCancelStep.Failed:
                Finish();
                break;
        }
    }

    public override void Cancel()
    {
        // Closing is blocked while a cancel call is waiting or busy.
        if (!IsWaiting && !IsBusy) Finish();
    }

    private void Finish() => Close(_response);

    /// <summary>Bekleme sırasında Escape pencereyi kapatmaz.</summary>
    public override bool HandleKey(Key key) => !(key == Key.Escape && IsWaiting) && base.HandleKey(key);

    /// <summary>
    /// Keeps the latest submit task so callers can await its completion.
    /// </summary>
    private Task SubmitAsync() => SubmitTask = SubmitCoreAsync();

    /// <summary>
    /// Doğrular, onay PIN'ini alır ve iptali gönderir. Yarım kalan (ağ hatası) bir gönderim aynı istek,
    /// PIN ve anahtarla yeniden denenir; böylece cihazda ikinci iptal başlamaz.
    /// </summary>
    private async Task SubmitCoreAsync()
    {
        // Validation runs on resends too, so clearing the reason blocks a retry.
        if (Validate() is { } problem) { Error = problem; return; }
        Error = null;
        if (_inFlight is not { } pending)
        {
            string? loyaltyPin = null;
            // A dismissed PIN prompt (null) ends the submit with no state change, and the same
            // holds for the approval prompt below. The approval permission depends on
            // WithoutReceipt.
            if (HasAppBalance && (loyaltyPin = await _dialogs.AskSecretPinAsync(
                    Resources.Strings.Loy_CloudPinTitle, Resources.Strings.Loy_CloudPinHint)) is null) return;
            var pin = await _dialogs.RequestApprovalAsync(
                WithoutReceipt ? Permission.FiscalCancelWithoutReceipt : Permission.RefundPayment, Title);
            if (pin is null) return;
            // Only a fresh request gets a new idempotency token; resends reuse this one.
            pending = (BuildRequest(loyaltyPin), pin, IdempotencyToken.New());
            _inFlight = pending;
            OnPropertyChanged(nameof(SubmitText));
        }
        var (request, approvalPin, idem) = pending;
        // Its token stops the CountAsync loop in finally.
        using var counter = new CancellationTokenSource();
        ElapsedSeconds = 0;
        Step = FiscalCancelStep.Waiting;
        IsBusy = true;
        // Started without awaiting, so the counter ticks while the API call runs.
        var count = CountAsync(counter.Token);
        try
        {
            // Success clears the kept request, so a later submit would start anew.
            var response = await _api.FiscalCancelAsync(Launch.OrderId, request, approvalPin, idem);
            _inFlight = null;
            ShowDone(response);
        }
        catch (ApiException ex)
        {
            // The server answered, so the attempt is over; a new submit starts a new request.
            _inFlight = null;
            ShowError(ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or TaskCanceledException)
        {
            // No answer: the same request is kept for "Yeniden dene".
            Step = FiscalCancelStep.Form;
            Error = ErrorTranslator.Translate(ex);
        }
        finally
        {
            // The counter is cancelled before it is awaited. Task.Delay then throws
            // TaskCanceledException, an OperationCanceledException, which is swallowed here.
            // SubmitText is refreshed because _inFlight may have changed.
            IsBusy = false;
            counter.Cancel();
            try { await count; } catch (OperationCanceledException) { }
            OnPropertyChanged(nameof(SubmitText));
        }
    }

    /// <summary>
    /// Bekleme sayacı: her tikte geçen saniyeyi MaxSeconds'a kadar artırır.
    /// </summary>
    private async Task CountAsync(CancellationToken ct)
    {
        // ElapsedSeconds stops at MaxSeconds: with a 30-second limit, 45 ticks still show "30 / 30
        // sn".
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(WaitTick, ct);
            if (ElapsedSeconds < MaxSeconds) ElapsedSeconds++;
        }
    }

    private void ShowDone(OrderFiscalCancelResponse r)
    {
        // Stored so that Finish returns this response when the dialog closes.
        _response = r;
        var c = r.Cancellation;
        DoneMessage = "Adisyon yeniden açıldı: yeniden satış için ödeme alın ya da adisyonu iptal edin.";
        // The cash line shows only for a positive cash amount.
        GiveCashText = c.CashAmount > 0m
            ? $"Müşteriye {Money.Format(c.CashAmount)} nakit iade edin"
            : null;
        Reversals = c.Reversals.Select(PavoTexts.ReversalText).ToList();
        // Set true by the response flag or by any reversal of the CardRefund kind.
        HasCardRefund = r.HasCardRefund || c.Reversals.Any(x => x.Kind == FiscalCancelReversalKind.CardRefund);
        LoyaltyRefundedText = r.LoyaltyRefunded > 0m
            ? $"Uygulama bakiyesi geri yüklendi · {Money.Format(r.LoyaltyRefunded)}"
            : null;
        LoyaltyPendingText = r.LoyaltyRefundPending > 0m
            ? $"Uygulama bakiyesi iadesi bekliyor ({Money.Format(r.LoyaltyRefundPending)}): ödeme ekranındaki \"Sadakat iadesini yap\" ile ya da Restoran Paneli'nden iade edin."
            : null;
        MarkedWithoutReceipt = c.WithoutReceipt;
        Step = FiscalCancelStep.Done;
    }

    private void ShowError(ApiException ex)
    {
        var text = ErrorText(ex, WithoutReceipt);
        // Fallback when ErrorText yields blank or "-": it uses the trimmed Detail, or when that is
        // empty, Message with the code in parentheses.
        if (string.IsNullOrWhiteSpace(text) || text.Trim() == "-")
            text = $"Pavo iptali yapılamadı: {(string.IsNullOrWhiteSpace(ex.Detail) ? ex.Message + " (" + ex.Code + ")." : ex.Detail.Trim())} Lokmo'da kayıt değişmedi; cihazı kontrol edip yeniden deneyin.";
        // These three codes cannot be resolved by editing the form, so the dialog moves to Failed.
        // Every other code returns to Form with Error so the user can change input and submit
        // again.
        if (ex.Code is "fiscal_return_required" or "fiscal_recovery_required" or "fiscal_cancel_not_same_day")
        {
            FailureText = text;
            Step = FiscalCancelStep.Failed;
        }
        else
        {
            Step = FiscalCancelStep.Form;
            Error = text;
        }
    }

    /// <summary>Sunucu koduna göre kullanıcıya gösterilecek metin — ham kod ekrana gitmez.</summary>
    public static string ErrorText(ApiException ex, bool withoutReceipt = false)
    {
        // AsSentence turns a null Detail into an empty string and adds a final period when it is
        // missing.
        var detail = AsSentence(ex.Detail);
        // permission_denied gets its own text only for a without-receipt cancel; otherwise it
        // falls through to ErrorTranslator like any unlisted code.
        return ex.Code switch
        {
            "fiscal_return_required" => "İptal süresi geçti. Bu satış ancak iade belgesiyle geri alınabilir: iadeyi Pavo cihazından yapın. Lokmo'da kayıt değişmedi.",
            "fiscal_cancel_proof_mismatch" => "Okutulan fiş bu adisyonun belgesiyle eşleşmedi. Müşterinin bu adisyona ait fişini okutun; fiş yoksa \"Fiş yok\" seçeneğini yetkili onayıyla kullanın.",
            "fiscal_cancel_owner_approval" => OwnerReason(ex.Detail) is { } reason
                ? $"Bu iptal patron onayı gerektiriyor ({reason}). Onay PIN'ini Yönetici girmeli."
                : "Bu iptal patron onayı gerektiriyor. Onay PIN'ini Yönetici girmeli.",
            "fiscal_recovery_required" => $"Pavo iptali yarım kaldı: {StripPrefix(detail)} Adisyon kurtarmaya alındı. Ödeme ekranındaki \"Kurtarma\" → \"Pavo'da sorgula\" ile sonuçlandırın.",
            "fiscal_cancel_failed" => $"Pavo iptali yapılamadı: {StripUnchanged(StripPrefix(detail))} Lokmo'da kayıt değişmedi; cihazı kontrol edip yeniden deneyin.",
            "fiscal_cancel_not_same_day" => "Bu satış son Z raporundan önce kapanmış; iptal yalnız aynı gün yapılır. Satış iade belgesiyle (Pavo cihazından iade) geri alınır.",
            "permission_denied" when withoutReceipt => "Fiş olmadan iptali yalnız \"Fişsiz Pavo iptali\" yetkisi olan kişi (patron) onaylayabilir. Onay PIN'ini o girmeli ya da müşterinin fişini okutun.",
            _ => ErrorTranslator.Translate(ex)
        };
    }

    /// <summary>
    /// The prefixes are checked in array order, case-insensitively, so several can be removed one
    /// after another. A detail of one listed prefix followed by " cihaz meşgul." becomes "cihaz
    /// meşgul.". An empty result becomes "-".
    /// </summary>
    private static string StripPrefix(string detail)
    {
        foreach (var p in new[] { "Pavo iptali yapılamadı:", "ÖKC kurtarma gerekiyor:", "Pavo iptali yarım kaldı:" })
            if (detail.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                detail = detail[p.Length..].Trim();
        return detail.Length == 0 ? "-" : detail;
    }

    /// <summary>
    /// Removes a trailing unchanged-record sentence because the fiscal_cancel_failed template adds
    /// its own. "cihaz meşgul; " followed by that sentence becomes "cihaz meşgul.". A final period
    /// is added when it is missing.
    /// </summary>
    private static string StripUnchanged(string detail)
    {
        foreach (var p in new[] { "Lokmo'da kayıt değişmedi.", "Lokmo kaydı değişmedi." })
            if (detail.EndsWith(p, StringComparison.Ordinal))
                detail = detail[..^p.Length].TrimEnd(' ', ';', ',');
        return detail.Length == 0 ? "-" : detail.EndsWith('.') ? detail : detail + ".";
    }

    /// <summary>Sunucunun "fiscal_cancel_owner_approval: gerekçe" ayrımından yalnız gerekçeyi çeker.</summary>
    private static string? OwnerReason(string? detail)
    {
        // Takes the text after the first colon, or all of it when there is none, then trims it and
        // drops trailing periods. "code: masa 5." gives "masa 5", and an empty remainder gives
        // null.
        if (string.IsNullOrWhiteSpace(detail)) return null;
        var i = detail.IndexOf(':');
        return (i < 0 ? detail : detail[(i + 1)..]).Trim().TrimEnd('.') is { Length: > 0 } reason ? reason : null;
    }

    /// <summary>Bekleme sayacının tik aralığı.</summary>
    internal static TimeSpan WaitTick { get; set; } = TimeSpan.FromSeconds(1);

    internal static string AsSentence(string? detail)
    {
        // Trace: "  cihaz kapalı " becomes "cihaz kapalı." and whitespace-only input becomes an
        // empty string.
        var text = (detail ?? string.Empty).Trim();
        if (text.Length == 0) return string.Empty;
        return text.EndsWith('.') ? text : text + ".";
    }
}
