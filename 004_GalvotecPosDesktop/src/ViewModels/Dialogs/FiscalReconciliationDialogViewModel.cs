/*
 * Shows the latest fiscal comparison between Lokmo orders and Pavo device sales, plus the Pavo
 * cancellations, and lets staff re-run the comparison or resolve mismatched rows. API calls go
 * through Guard, which sets IsBusy, clears Error and turns API, HTTP, timeout and cancellation
 * failures into Error text. LoadAsync and RunNowAsync pass the run to Apply, which rebuilds Items
 * from it, and then reload Cancellations. Resolving a row asks for a note and an approval PIN and
 * sends them. The answer then patches the row in both Items and Run, so the counts and texts
 * refresh without a new fetch.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>Bir mutabakat satırının ekran metinleri (DTO'nun üzerine ince sarmalayıcı).</summary>
public sealed record FiscalReconciliationRow(FiscalReconciliationItemDto Item)
{
    public Guid Id => Item.Id;
    public string? ClassText => PavoTexts.ClassText(Item);
    /// <summary>
    /// Trim drops the trailing space when TableName is null, so "#12 " becomes "#12".
    /// </summary>
    public string OrderText => string.Format(Money.Turkish, "#{0} {1}", Item.OrderNo, Item.TableName ?? string.Empty).Trim();
    /// <summary>
    /// A missing device total prints "-" in place of the Pavo amount.
    /// </summary>
    public string AmountText => string.Format(Money.Turkish, "Lokmo {0} · Pavo {1}",
        Money.Format(Item.OrderTotal, "TRY"), Item.DeviceTotal is { } device ? Money.Format(device, "TRY") : "-");
    /// <summary>
    /// A null or empty device state gives null rather than a bare label.
    /// </summary>
    public string? DeviceStateText => Item.DeviceState is { Length: > 0 } state ? "Pavo durumu: " + state : null;
    public string Message => Item.Message;
    /// <summary>
    /// Falls back to the sale key when there is no document number, and is null when both are
    /// missing.
    /// </summary>
    public string? DocumentText => Item.DocumentNo ?? Item.SaleKey;
    public bool IsResolved => Item.Resolved;
    public string? ResolvedText => Item.Resolved
        ? string.Format(Money.Turkish, "Çözüldü · {0} · {1}", Item.ResolvedBy ?? "-", Item.ResolutionNote ?? "-")
        : null;
    /// <summary>
    /// Only unresolved rows classed as cancelled on the device offer Lokmo cancellation, while
    /// CanReview admits any unresolved row.
    /// </summary>
    public bool CanCancelInLokmo => !Item.Resolved && Item.Class == FiscalReconciliationClass.CancelledOnDevice;
    public bool CanReview => !Item.Resolved;
    /// <summary>Listenin satır rengi: çözülmüş satır başarı; belge hatası, cihaz iptali ve cihazda olmayan satış hata; diğerleri uyarı.</summary>
    public string Kind => Item.Resolved ? "Success"
        : Item.DocumentFailed is true || Item.Class is FiscalReconciliationClass.CancelledOnDevice or FiscalReconciliationClass.MissingOnDevice
            ? "Error" : "Warning";
}

/// <summary>Son karşılaştırmanın özeti + Pavo iptalleri + şimdi çalıştır.</summary>
public sealed partial class FiscalReconciliationDialogViewModel : DialogViewModel<bool>
{
    private readonly IPosApi _api;
    private readonly IDialogService _dialogs;

    public ObservableCollection<FiscalReconciliationRow> Items { get; } = [];
    public ObservableCollection<FiscalCancellationRow> Cancellations { get; } = [];

    /// <summary>
    /// Each listed property reads Run, so all of them are re-raised whenever Run changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SummaryText), nameof(HasRun), nameof(HasIssues), nameof(AllOk), nameof(IsSupported), nameof(ShowNoIssues))]
    private FiscalReconciliationRunDto? _run;

    [ObservableProperty] private string? _info;

    /// <summary>Son yükleme: kaydedilen son karşılaştırmayı ve iptalleri çeker.</summary>
    public Task LoadTask { get; private set; } = Task.CompletedTask;

    public FiscalReconciliationDialogViewModel(IPosApi api, IDialogService dialogs)
        : base("Pavo ile karşılaştırma")
    {
        _api = api;
        _dialogs = dialogs;
    }

    /// <summary>Son karşılaştırma özeti.</summary>
    public string SummaryText
    {
        get
        {
            if (Run is not { } full) return "Bu gün için karşılaştırma yapılmadı.";
            if (!full.Supported)
                return full.Message ?? "Bağlı yazarkasa Pavo değil: karşılaştırma yalnız Pavo (e-belge ÖKC) için.";
            // Uses the completion time when present and the start time otherwise.
            var when = (full.CompletedAt ?? full.StartedAt).ToLocalTime();
            var trigger = full.Trigger == FiscalReconciliationTrigger.BeforeZ ? "Z öncesi" : "elle";
            return string.Format(Money.Turkish,
                       "Son karşılaştırma {0} · {1} satış sorgulandı · {2} uyumlu · {3} uyumsuz ({4} çözülmedi) · {5}",
                       when.ToString("dd.MM HH:mm", Money.Turkish), full.CheckedCount, full.OkCount,
                       full.IssueCount, full.UnresolvedCount, trigger) +
                   (string.IsNullOrEmpty(full.Message) ? string.Empty : $" · {full.Message}");
        }
    }

    public bool HasRun => Run is not null;
    /// <summary>
    /// With no run this stays true, so the not-supported state appears only when a run reports it.
    /// </summary>
    public bool IsSupported => Run?.Supported ?? true;
    public bool HasIssues => Items.Count > 0;
    /// <summary>
    /// ShowNoIssues counts the loaded rows, while AllOk relies on the run's IssueCount.
    /// </summary>
    public bool ShowNoIssues => Run is { Supported: true } && Items.Count == 0;
    public bool AllOk => Run is { Supported: true, IssueCount: 0 };
    public bool HasCancellations => Cancellations.Count > 0;

    /// <summary>
    /// LoadTask keeps the latest load so callers can await it; if Guard finds the model busy, the
    /// task completes without loading.
    /// </summary>
    public Task LoadAsync() => LoadTask = Guard(async () =>
    {
        var latest = await _api.GetLatestFiscalReconciliationAsync();
        Apply(latest);
        await LoadCancellationsAsync();
    });

    /// <summary>Karşılaştırmayı şimdi çalıştırır.</summary>
    [RelayCommand]
    private Task RunNowAsync() => Guard(async () =>
    {
        Info = "Pavo satışları sorgulanıyor…";
        var result = await _api.RunFiscalReconciliationAsync();
        Apply(result);
        // AllOk is read after Apply, so it reflects the new run; otherwise the progress text is
        // cleared.
        Info = AllOk ? "Tüm Pavo satışları Lokmo ile uyumlu." : null;
        await LoadCancellationsAsync();
    });

    /// <summary>Cihazda iptal edilmiş ödemeyi Lokmo'da da iptal eder; onay, not ve yetkili onayı ister.</summary>
    [RelayCommand]
    private async Task CancelInLokmoAsync(FiscalReconciliationRow? row)
    {
        // Ignores null rows, rows that can't be cancelled in Lokmo, and clicks made while a call
        // is running.
        if (row is not { CanCancelInLokmo: true } || IsBusy) return;
        if (!await _dialogs.ConfirmAsync("Lokmo'da da iptal et",
                string.Format(Money.Turkish, "Adisyon #{0} Pavo cihazında iptal edilmiş. Lokmo'da da iptal edilsin mi? " +
                "Cihaz yeniden sorgulanır; doğrulanırsa ödemeler iptal edilir ve adisyon yeniden açılır.", row.Item.OrderNo),
                okText: "Lokmo'da da iptal et", danger: true))
            return;
        await ResolveAsync(row, cancelInLokmo: true, noteTitle: "İptal notu (kim, neden cihazdan iptal etti)", action: "Mutabakat: Lokmo'da da iptal");
    }

    /// <summary>Satırı not ile incelendi olarak işaretler.</summary>
    [RelayCommand]
    private Task MarkReviewedAsync(FiscalReconciliationRow? row)
    {
        if (row is not { CanReview: true } || IsBusy) return Task.CompletedTask;
        return ResolveAsync(row, cancelInLokmo: false, noteTitle: "İnceleme notu", action: "Mutabakat: incelendi");
    }

    private async Task ResolveAsync(FiscalReconciliationRow row, bool cancelInLokmo, string noteTitle, string action)
    {
        // A null answer means the note dialog was dismissed, so nothing happens; trimming comes
        // before the 3-character check, so "  ab " fails.
        var note = (await _dialogs.AskTextAsync(noteTitle, maxLength: 200))?.Trim();
        if (note is null) return;
        if (note.Length < 3) { Error = "Not en az 3 karakter olmalı."; return; }
        // Review and Lokmo cancellation both need an approval with OrderVoid permission, and the
        // returned PIN is sent with the request.
        var pin = await _dialogs.RequestApprovalAsync(Permission.OrderVoid, action);
        if (pin is null) { Error = "Onay verilmedi; iptal yapılmadı."; return; }
        // The dialogs run outside Guard, so IsBusy covers only the API call.
        await Guard(async () =>
        {
            var result = await _api.ResolveFiscalReconciliationItemAsync(row.Id,
                new ResolveFiscalReconciliationItemRequest { Note = note, CancelInLokmo = cancelInLokmo }, pin);
            // Swapping by index replaces the row in place; -1 means the row is no longer listed
            // and nothing is swapped.
            var index = Items.IndexOf(row);
            if (index >= 0) Items[index] = new FiscalReconciliationRow(result.Item);
            // Run is rebuilt with the updated item and one fewer unresolved, floored at zero (1
            // becomes 0, 0 stays 0), and the new record raises the dependent properties.
            if (Run is { } run)
                Run = run with
                {
                    Items = run.Items.Select(i => i.Id == result.Item.Id ? result.Item : i).ToList(),
                    UnresolvedCount = Math.Max(0, run.UnresolvedCount - 1)
                };
            Info = result.Message;
            if (cancelInLokmo) await LoadCancellationsAsync();
        });
    }

    internal void Apply(FiscalReconciliationRunDto? run)
    {
        // A null run leaves Items empty.
        Items.Clear();
        foreach (var item in run?.Items ?? [])
            Items.Add(new FiscalReconciliationRow(item));
        Run = run;
        // Run's setter raises nothing when the new value equals the current one, so HasIssues is
        // raised here after Items has been rebuilt.
        OnPropertyChanged(nameof(HasIssues));
    }

    private async Task LoadCancellationsAsync()
    {
        var all = await _api.GetFiscalCancellationsAsync();
        Cancellations.Clear();
        // Sorted by At with the newest cancellation first.
        foreach (var c in all.OrderByDescending(static c => c.At))
            Cancellations.Add(new FiscalCancellationRow(c));
        OnPropertyChanged(nameof(HasCancellations));
    }

    private async Task Guard(Func<Task> body)
    {
        // A call made while another is running is dropped, not queued.
        if (IsBusy) return;
        IsBusy = true;
        Error = null;
        try
        {
            await body();
        }
        catch (ApiException ex)
        {
            Error = ErrorTranslator.Translate(ex);
            Info = null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or TaskCanceledException)
        {
            Error = ErrorTranslator.Translate(ex);
            Info = null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public override void Accept() => Close(true);

    public override void Cancel()
    {
        // Closing is refused while a call is running; otherwise the dialog closes with true, just
        // as Accept does.
        if (IsBusy) return;
        Close(true);
    }
}
