/*
 * A view model for a dialog that resets a manager PIN. It first loads the recovery options, then
 * lets the user pick one of three paths: a code sent through the cloud, approval by support, or an
 * offline recovery code. Each successful path stores a ticket from the server and moves to
 * entering a new PIN twice. The changes of `Step` drive which part of the UI is visible, and
 * `Accept`, `HandleText` and `HandleKey` route input by the current step. `Cancel` and `Done` both
 * close with `_result`, which stays null until `CompletePinRecoveryAsync` succeeds.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

using System.Windows.Input;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>
/// Dialog stages. `Loading` turns into `Choose` once `LoadAsync` finishes. `CloudCode`, `Support`
/// and `RecoveryCode` lead to `NewPin` through `Ticket`, and `NewPin` leads to `Done`.
/// </summary>
public enum PinRecoveryStep
{
    Loading,
    Choose,
    CloudCode,
    Support,
    RecoveryCode,
    NewPin,
    Done
}

public sealed partial class PinRecoveryDialogViewModel : DialogViewModel<PinRecoveryCompletedDto>
{
    private readonly IPosApi _api;
    private readonly DeviceCredentials _device;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Server ticket that proves a recovery path succeeded. It is needed by `SubmitPinAsync` and is
    /// cleared when the PIN is saved or the server rejects it as invalid.
    /// </summary>
    private PinRecoveryTicketDto? _ticket;
    /// <summary>
    /// Result passed to `Close`. It is null unless the new PIN was saved, so cancelling earlier
    /// closes with null.
    /// </summary>
    private PinRecoveryCompletedDto? _result;

    /// <summary>
    /// Each change of step raises change notices for every derived flag listed, so bindings to the
    /// `Is*` properties, `CanGoBack` and `PinStepText` refresh together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoading), nameof(IsChoose), nameof(IsCloudCode), nameof(IsSupport), nameof(IsRecoveryCode), nameof(IsNewPin), nameof(IsDone), nameof(CanGoBack), nameof(PinStepText))]
    private PinRecoveryStep _step = PinRecoveryStep.Loading;

    [ObservableProperty]
    private bool _cloudAvailable;

    [ObservableProperty]
    private bool _recoveryCodeAvailable;

    [ObservableProperty]
    private string? _notice;

    // Sunucu destek iletişim bilgisi göndermezse bu varsayılan kalır.
    [ObservableProperty]
    private string _supportContact = "destek@helpdesk.example";

    public PinPadModel CodePad { get; } = new(6);

    public ResendCountdown Resend { get; } = new();

    [ObservableProperty]
    private string? _sentText;

    [ObservableProperty]
    private bool _codeSent;

    [ObservableProperty]
    private string? _supportCode;

    [ObservableProperty]
    private string? _info;

    [ObservableProperty]
    private string _recoveryCodeInput = string.Empty;

    /// <summary>
    /// Id of the cloud recovery request started by `StartCloudAsync`. Verifying a code and checking
    /// approval both return early while it is null.
    /// </summary>
    private Guid? _requestId;

    public ObservableCollection<LoginUserDto> Managers { get; } = [];

    [ObservableProperty]
    private LoginUserDto? _selectedManager;

    public PinPadModel Pin { get; } = new(8);

    /// <summary>
    /// Writes with a UTF-8 encoder that emits a byte order mark. It is a settable delegate, so the
    /// file write can be swapped out.
    /// </summary>
    internal Func<string, string, Task> WriteFile { get; set; } = (path, text) => File.WriteAllTextAsync(path, text, new System.Text.UTF8Encoding(true));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PinStepText))]
    private bool _repeating;

    /// <summary>
    /// First PIN entry, kept until the second entry is compared against it.
    /// </summary>
    private string _firstPin = string.Empty;

    [ObservableProperty]
    private string? _doneText;

    [ObservableProperty]
    private string? _newRecoveryCode;

    public PinRecoveryDialogViewModel(IPosApi api, DeviceCredentials device, IDialogService dialogs)
        : base("Yönetici PIN'ini yenile")
    {
        _api = api;
        _device = device;
        _dialogs = dialogs;
        // A completed code pad starts verification, the same as pressing Accept on that step.
        CodePad.Submitted += (_, _) => VerifyCloudCodeCommand.ExecuteAsync(null);
        // `ShowNewCodeLink` is computed from `Error` and `Step`, so it is re-announced whenever
        // either one changes.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(Error) or nameof(Step))
            {
                OnPropertyChanged(nameof(ShowNewCodeLink));
            }
        };
        // A completed PIN pad calls `Accept`, which on the `NewPin` step runs `SubmitPinAsync`.
        Pin.Submitted += (_, _) => Accept();
    }

    public bool IsLoading => Step == PinRecoveryStep.Loading;
    public bool IsChoose => Step == PinRecoveryStep.Choose;
    public bool IsCloudCode => Step == PinRecoveryStep.CloudCode;
    public bool IsSupport => Step == PinRecoveryStep.Support;
    public bool IsRecoveryCode => Step == PinRecoveryStep.RecoveryCode;
    public bool IsNewPin => Step == PinRecoveryStep.NewPin;
    public bool IsDone => Step == PinRecoveryStep.Done;

    /// <summary>
    /// Only the three path screens offer Back. `Back` returns to `Choose`.
    /// </summary>
    public bool CanGoBack =>
        Step is PinRecoveryStep.CloudCode or PinRecoveryStep.Support or PinRecoveryStep.RecoveryCode;

    /// <summary>Kod hiç gelmedi / süresi doldu / bozuk girildi → destek yolu.</summary>
    public bool ShowNewCodeLink =>
        IsCloudCode && TrialForm.IsCodeProblem(Error);

    public string PinStepText => Repeating ? "Yeni PIN'i tekrar yazın" : "Yeni PIN'i yazın (4–8 rakam)";

    public bool HasManyManagers => Managers.Count > 1;

    public bool HasNewRecoveryCode => !string.IsNullOrEmpty(NewRecoveryCode);

    partial void OnNewRecoveryCodeChanged(string? value) => OnPropertyChanged(nameof(HasNewRecoveryCode));

    /// <summary>
    /// The `finally` block always moves to `Choose`, whether or not the options call succeeded. If
    /// it fails, `CloudAvailable` keeps its current value (false on a fresh dialog) and only the
    /// recovery-code path is forced open.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var options = await _api.GetPinRecoveryOptionsAsync(_device);
            CloudAvailable = options.CloudAvailable;
            RecoveryCodeAvailable = options.RecoveryCodeAvailable;
            Notice = options.Notice;
            // A blank contact from the server leaves the existing value in place.
            if (!string.IsNullOrWhiteSpace(options.SupportContact))
            {
                SupportContact = options.SupportContact;
            }
        }
        catch (Exception ex)
        {
            // Seçenekler alınamadıysa kurtarma kodu yolu açık bırakılır.
            Error = ErrorTranslator.Translate(ex);
            RecoveryCodeAvailable = true;
        }
        finally
        {
            IsBusy = false;
            Step = PinRecoveryStep.Choose;
        }
    }

    [RelayCommand]
    private async Task ChooseCloudAsync()
    {
        if (!await StartCloudAsync())
        {
            return;
        }
        // `StartCloudAsync` returns true even when no code could be sent. In that case the user is
        // sent to the support path instead.
        Step = CodeSent ? PinRecoveryStep.CloudCode : PinRecoveryStep.Support;
    }

    [RelayCommand]
    private void ChooseRecoveryCode()
    {
        Error = null;
        RecoveryCodeInput = string.Empty;
        Step = PinRecoveryStep.RecoveryCode;
    }

    [RelayCommand]
    private async Task ChooseSupportAsync()
    {
        Error = null;
        // With cloud available, a request that already exists is reused, so a code request and a
        // support approval share the same `_requestId`.
        if (CloudAvailable)
        {
            if (_requestId is null && !await StartCloudAsync())
            {
                return;
            }
            Info = null;
            Step = PinRecoveryStep.Support;
            return;
        }

        // Offline case: no request is started. `SupportCode` is cleared, so no support number is
        // shown, and `CheckApprovalAsync` does nothing because `_requestId` stays null.
        Info = $"Kasa internete bağlı değil. GALVOTEC desteğini arayın; destek sizinle birlikte kurtarma kodunu ya da kurulumu kontrol eder. Destek: {SupportContact}";
        SupportCode = null;
        Step = PinRecoveryStep.Support;
    }

    [RelayCommand]
    private void NoCode()
    {
        Error = null;
        Info = null;
        // Destekten açıklama ve onay bekleme adımı.
        Step = PinRecoveryStep.Support;
    }

    [RelayCommand]
    private async Task ResendAsync()
    {
        // Ignored while the resend countdown is running.
        if (Resend.IsRunning)
        {
            return;
        }
        CodePad.Clear();
        if (!await StartCloudAsync())
        {
            return;
        }
        Step = CodeSent ? PinRecoveryStep.CloudCode : PinRecoveryStep.Support;
    }

    [RelayCommand]
    private async Task VerifyCloudCodeAsync()
    {
        if (IsBusy || _requestId is not { } id)
        {
            return;
        }
        // Rejects anything other than exactly 6 characters before calling the server.
        if (CodePad.Value.Length != 6)
        {
            Error = "Gelen 6 haneli kodu yazın";
            return;
        }
        var code = CodePad.Value;
        // The pad is cleared before the call, so a wrong code has to be typed again.
        CodePad.Clear();
        await RunAsync(async () =>
        {
            var ticket = await _api.VerifyCloudPinRecoveryAsync(_device, id, code);
            Ticket(ticket);
        });
    }

    [RelayCommand]
    private async Task CheckApprovalAsync()
    {
        if (IsBusy || _requestId is not { } id)
        {
            return;
        }
        await RunAsync(async () =>
        {
            var status = await _api.GetCloudPinRecoveryStatusAsync(_device, id);
            switch (status.Status)
            {
                // An "approved" status without a ticket does not match here and falls through to
                // `default`, which treats it as expired.
                case "approved" when status.Ticket is not null:
                    Ticket(status.Ticket);
                    break;
                case "pending":
                    Info = "Onay henüz gelmedi. Destekle görüşmeniz bitince yeniden deneyin.";
                    break;
                // Rejected and expired requests drop `_requestId`, so the next cloud or support
                // choice starts a new request.
                case "rejected":
                    Info = "Destek bu isteği onaylamadı. Gerekirse baştan başlayın.";
                    _requestId = null;
                    break;
                default:
                    Info = "İsteğin süresi doldu. Baştan başlayın.";
                    _requestId = null;
                    break;
            }
        });
    }

    [RelayCommand]
    private async Task VerifyRecoveryCodeAsync()
    {
        if (IsBusy)
        {
            return;
        }
        // Input is trimmed. After trimming, anything shorter than 20 characters is refused
        // locally, and longer input goes to the server unchanged.
        var code = RecoveryCodeInput.Trim();
        if (code.Length is < 20)
        {
            Error = "Kurtarma kodunu yazın (tireler isteğe bağlı)";
            return;
        }
        await RunAsync(async () =>
        {
            var ticket = await _api.VerifyRecoveryCodeAsync(_device, code);
            // The input is cleared only after the server accepts the code, so a failed attempt
            // keeps the text for editing.
            RecoveryCodeInput = string.Empty;
            Ticket(ticket);
        });
    }

    [RelayCommand]
    private void Back()
    {
        Error = null;
        Info = null;
        CodePad.Clear();
        Step = PinRecoveryStep.Choose;
    }

    [RelayCommand]
    private async Task SaveCodeToFileAsync()
    {
        if (NewRecoveryCode is not { } code)
        {
            return;
        }
        // A null or blank path from the picker is treated as the user cancelling.
        var path = await _dialogs.PickSaveFileAsync(
            "Pelrito-yonetici-kurtarma-kodu.txt",
            "Metin dosyası|*.txt");
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            await WriteFile(path, PinRecoveryTexts.RecoveryCodeDocument(code, DateTimeOffset.Now));
            // On success the saved path is shown through `Info`. Only IO and access errors are
            // caught, so any other exception propagates.
            Info = path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = ErrorTranslator.Translate(ex);
        }
    }

    /// <summary>
    /// Routes Accept by step. `Loading` and `Choose` have no case, so Accept does nothing there.
    /// </summary>
    public override async void Accept()
    {
        switch (Step)
        {
            case PinRecoveryStep.CloudCode:
                await VerifyCloudCodeCommand.ExecuteAsync(null);
                break;
            case PinRecoveryStep.RecoveryCode:
                await VerifyRecoveryCodeCommand.ExecuteAsync(null);
                break;
            case PinRecoveryStep.Support:
                await CheckApprovalCommand.ExecuteAsync(null);
                break;
            case PinRecoveryStep.NewPin:
                await SubmitPinAsync();
                break;
            case PinRecoveryStep.Done:
                Close(_result);
                break;
        }
    }

    public override void Cancel() => Close(_result);

    public override bool HandleText(string text)
        => Step switch
        {
            PinRecoveryStep.CloudCode => CodePad.HandleText(text),
            PinRecoveryStep.NewPin => Pin.HandleText(text),
            _ => false,
        };

    /// <summary>
    /// Pad handling takes priority on its own step, and unhandled keys fall back to the base
    /// dialog.
    /// </summary>
    public override bool HandleKey(Key key)
    {
        if (Step == PinRecoveryStep.CloudCode && CodePad.HandleKey(key))
        {
            return true;
        }
        if (Step == PinRecoveryStep.NewPin && Pin.HandleKey(key))
        {
            return true;
        }
        return base.HandleKey(key);
    }

    /// <summary>
    /// Shared starter for the cloud path. It stores the request id, starts the resend countdown
    /// with 60 only when a code was sent, and builds `SentText`. Errors are shown and reported as
    /// false, and callers stay on their current step.
    /// </summary>
    private async Task<bool> StartCloudAsync()
    {
        Error = null;
        Info = null;
        IsBusy = true;
        try
        {
            var started = await _api.StartCloudPinRecoveryAsync(_device);
            _requestId = started.RequestId;
            CodeSent = started.CodeSent;
            if (started.CodeSent)
            {
                Resend.Start(60);
            }
            SupportCode = started.SupportCode;
            // Sunucu destek iletişim bilgisi gönderdiyse o kullanılır; boşsa varsayılan kalır.
            if (!string.IsNullOrWhiteSpace(started.SupportContact))
            {
                SupportContact = started.SupportContact;
            }
            // Only non-blank hints are joined. For example, a phone hint with an empty email hint
            // produces just the phone hint, with no " · " separator.
            var hints = new[] { started.PhoneHint, started.EmailHint }
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
            SentText = started.CodeSent
                ? $"Kodu gönderdik: {string.Join(" · ", hints)}"
                : "Pelrito'ya kayıtlı telefon ya da e-posta bulunamadı veya kod gönderilemedi. GALVOTEC desteğini arayın ve aşağıdaki destek numarasını okuyun.";
            return true;
        }
        catch (Exception ex)
        {
            Error = ErrorTranslator.Translate(ex);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Common wrapper for server calls: it clears `Error`, sets `IsBusy` while running, and shows
    /// any exception through `Error`. `Info` is left to the work itself.
    /// </summary>
    private async Task RunAsync(Func<Task> work)
    {
        Error = null;
        IsBusy = true;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            Error = ErrorTranslator.Translate(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Accepts a ticket from any path. It clears `_requestId` and reloads `Managers`, choosing the
    /// first one as the default. With no managers it shows an error and keeps the current step, so
    /// the flow cannot reach `NewPin`.
    /// </summary>
    private void Ticket(PinRecoveryTicketDto t)
    {
        _ticket = t;
        _requestId = null;
        Info = null;
        Managers.Clear();
        foreach (var m in t.Managers)
        {
            Managers.Add(m);
        }
        // `HasManyManagers` depends on the collection count and is not regenerated automatically,
        // so it is raised here by hand.
        OnPropertyChanged(nameof(HasManyManagers));
        SelectedManager = Managers.FirstOrDefault();
        if (SelectedManager is null)
        {
            Error = "Bu kasada etkin yönetici bulunamadı. GALVOTEC destek ile görüşün.";
            return;
        }
        Pin.Clear();
        Repeating = false;
        Step = PinRecoveryStep.NewPin;
    }

    private async Task SubmitPinAsync()
    {
        // The `IsBusy` guard stops a pad submit and Accept from sending the same PIN twice while a
        // call is running.
        if (IsBusy || _ticket is null || SelectedManager is null)
        {
            return;
        }
        // The length check runs on both entries. For example, "123" is refused before any
        // comparison.
        if (Pin.Value.Length < 4)
        {
            Error = Strings.Pin_TooShort;
            return;
        }
        Error = null;
        if (!Repeating)
        {
            // Tüm rakamları aynı olan PIN ("11111111") reddedilir.
            if (Pin.Value.Distinct().Count() == 1)
            {
                Error = "Tüm rakamları aynı olan PIN kullanılamaz.";
                Pin.Clear();
                return;
            }
            _firstPin = Pin.Value;
            Pin.Clear();
            Repeating = true;
            return;
        }
        // On a mismatch, both entries are discarded and the user starts again from the first one.
        if (Pin.Value != _firstPin)
        {
            Error = "İki PIN aynı değil. Yeniden yazın.";
            Pin.Clear();
            Repeating = false;
            _firstPin = string.Empty;
            return;
        }
        var pin = _firstPin;
        Pin.Clear();
        _firstPin = string.Empty;
        IsBusy = true;
        try
        {
            // The PIN is taken from `_firstPin`, which equals the second entry at this point. Both
            // are cleared before the call, so nothing stays in memory if it fails.
            var done = await _api.CompletePinRecoveryAsync(_device, _ticket.Ticket, SelectedManager.Id, pin);
            _result = done;
            _ticket = null;
            DoneText = $"{done.UserName} için yeni PIN kaydedildi. Giriş ekranında yeni PIN'inizle girebilirsiniz.";
            NewRecoveryCode = done.NewRecoveryCode;
            Step = PinRecoveryStep.Done;
        }
        catch (ApiException ex) when (ex.Code == "recovery_ticket_invalid")
        {
            Error = ErrorTranslator.Translate(ex);
            _ticket = null;
            Step = PinRecoveryStep.Choose;
        }
        catch (Exception ex)
        {
            Error = ErrorTranslator.Translate(ex);
            // For other errors the ticket is kept and the step stays `NewPin`. Resetting
            // `Repeating` makes the user enter the new PIN twice again.
            Repeating = false;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
