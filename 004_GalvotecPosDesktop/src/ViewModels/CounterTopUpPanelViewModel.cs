/*
 * Lists the store's counter top-ups from the API, keeps a summary and an optional reconciliation,
 * and runs the reprint, void and abandon actions. Loads go through LoadCoreAsync, which refreshes
 * the shared access model if it has not loaded yet, then fills the sorted list, the summary and
 * the filtered Items, then the reconciliation. Actions go through RunAsync, which sets IsBusy,
 * clears Message and sends errors to the error handler. Void and abandon first ask for a reason of
 * at least five characters and run through the approval runner under the RefundPayment permission.
 * A successful action, or a Finished event from the access model, causes a quiet reload followed
 * by the optional changed callback.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Strings = Galvotec.Pos.Desktop.Resources.Strings;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// Counter top-up panel: lists the store's top-ups, re-prints them, voids a top-up
/// within the void window under a manager's authority, and abandons an uncertain one.
/// Access is the shared <see cref="CounterTopUpAccessModel"/>; when its lock reason is
/// "module_missing" the list stays empty and no read is made.
/// </summary>
public sealed partial class CounterTopUpPanelViewModel : ObservableObject
{
    private readonly PageContext _ctx;
    /// <summary>
    /// Called at the start of each load or action, so each one gets the token current at that
    /// moment.
    /// </summary>
    private readonly Func<CancellationToken> _token;
    /// <summary>
    /// Optional callback run after each reload that follows a change; when null, only the panel
    /// reloads.
    /// </summary>
    private readonly Func<Task>? _changed;

    [ObservableProperty]
    private bool _isOpen;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private bool _showFailed;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(UnresolvedCount), nameof(HasUnresolved), nameof(UnresolvedText))]
    private CounterTopUpSummaryDto? _summary;

    /// <summary>
    /// Setting the reconciliation re-raises every derived Recon property, so all the banners update
    /// together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasReconciliation), nameof(ReconMatches), nameof(ReconDiffers), nameof(ReconCloudMissing), nameof(ReconNote))]
    private LoyaltyCounterTopUpReconciliationDto? _reconciliation;

    [ObservableProperty]
    private string? _reconError;

    /// <summary>Filtered list (Failed rows hidden by default).</summary>
    public ObservableCollection<CounterTopUpRowViewModel> Items { get; } = [];

    public CounterTopUpPanelViewModel(PageContext ctx, CounterTopUpAccessModel access, Func<CancellationToken> token, Func<Task>? changed = null)
    {
        _ctx = ctx;
        Access = access;
        _token = token;
        _changed = changed;
        // Reloads when the shared access model finishes; ReloadAfterChangeAsync catches all
        // exceptions, so this handler does not throw.
        access.Finished += async (_, _) => await ReloadAfterChangeAsync();
    }

    public CounterTopUpAccessModel Access { get; }

    public bool IsEmpty => Items.Count == 0;
    public int UnresolvedCount => Summary?.UnresolvedCount ?? 0;
    public bool HasUnresolved => UnresolvedCount > 0;
    /// <summary>
    /// With an UnresolvedCount of 3 the banner is the resource formatted with 3; with no summary or
    /// a count of 0 it is null.
    /// </summary>
    public string? UnresolvedText => HasUnresolved
        ? string.Format(Strings.TopUp_UncertainBanner, UnresolvedCount)
        : null;

    public bool CanReconcile => Access.CanReconcile;
    public bool HasReconciliation => Reconciliation is not null;
    /// <summary>
    /// With no reconciliation, ReconMatches, ReconDiffers and ReconCloudMissing are all false.
    /// </summary>
    public bool ReconMatches => Reconciliation?.Matches == true;
    public bool ReconDiffers => Reconciliation?.Matches == false;
    public bool ReconCloudMissing => Reconciliation is { Cloud: null };
    public string? ReconNote => Reconciliation?.Note;

    /// <summary>
    /// A setting of 15 gives the note formatted with 15; null settings or a value of 0 or less give
    /// no note.
    /// </summary>
    public string? VoidWindowNote => Access.Settings is { VoidWindowMinutes: > 0 } s
        ? string.Format(Strings.TopUp_VoidWindowNote, s.VoidWindowMinutes)
        : null;

    [RelayCommand]
    private async Task OpenAsync()
    {
        IsOpen = true;
        await LoadAsync();
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand]
    public Task LoadAsync() => LoadCoreAsync(quiet: false);

    /// <summary>
    /// Page-load variant: a best-effort load that swallows the error (the panel will
    /// re-load on open) and returns whether the load succeeded. Routed through the
    /// same core as <see cref="LoadAsync"/> so the reconciliation loads as well.
    /// </summary>
    public Task<bool> LoadQuietlyAsync() => LoadCoreAsync(quiet: true);

    private async Task<bool> LoadCoreAsync(bool quiet)
    {
        // Unusable access returns false before IsBusy is set, leaving the list as it was.
        if (!Access.CanUse)
        {
            return false;
        }

        IsBusy = true;
        try
        {
            var ct = _token();
            // Access must be loaded so that the LockReason and settings checked below are current.
            if (!Access.IsLoaded)
            {
                await Access.RefreshQuietlyAsync(ct);
            }

            // The access settings may have changed; let the void window note rebind.
            OnPropertyChanged(nameof(VoidWindowNote));
            // Counts as a successful load: the list and summary are emptied and the reconciliation
            // is cleared.
            if (Access.LockReason == "module_missing")
            {
                // No top-up ledger on this core: do not make the read.
                Apply([]);
                Reconciliation = null;
                return true;
            }

            var list = await _ctx.Api.ListLoyaltyCounterTopUpsAsync(null, ct);
            Apply(list);
            // Reconciliation errors other than cancellation go to ReconError and do not fail the
            // load; a rethrown cancellation reaches the catch below and returns false.
            await LoadReconciliationAsync(ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            // A quiet load skips the error handler, but both paths return false.
            if (!quiet)
                await _ctx.Errors.HandleAsync(ex, nameof(CounterTopUpPanelViewModel));
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadReconciliationAsync(CancellationToken ct)
    {
        // Both are cleared first, so a result from a previous load is not shown after a skip or a
        // failure.
        Reconciliation = null;
        ReconError = null;

        if (!Access.CanReconcile
            || Access.LockReason is "module_missing" or "not_configured")
        {
            return;
        }

        try
        {
            Reconciliation = await _ctx.Api.GetLoyaltyCounterTopUpReconciliationAsync(null, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            ReconError = string.Format(Strings.TopUp_ReconUnavailable, ErrorTranslator.Translate(ex));
        }
    }

    private void Apply(IReadOnlyList<LoyaltyCounterTopUpDto> list)
    {
        // Rows are sorted newest first, and the summary covers all rows, including Failed ones, so
        // the unresolved count does not depend on ShowFailed.
        _all = [.. list.OrderByDescending(t => t.CreatedAt)];
        Summary = CounterTopUpRules.Summarize(_all);
        Rebuild();
    }

    private List<LoyaltyCounterTopUpDto> _all = [];

    private void Rebuild()
    {
        Items.Clear();
        // Failed rows are left out unless ShowFailed is set.
        foreach (var t in _all.Where(t => ShowFailed || t.Status != CounterTopUpStatus.Failed))
        {
            Items.Add(new CounterTopUpRowViewModel(t));
        }

        // Clearing and refilling Items does not notify IsEmpty, so it is raised here.
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// Toggling the filter re-filters the cached rows without another API read.
    /// </summary>
    partial void OnShowFailedChanged(bool value) => Rebuild();

    private async Task ReloadAfterChangeAsync()
    {
        try
        {
            // The changed callback runs even when this load returns false.
            await LoadQuietlyAsync();
            if (_changed is not null)
            {
                await _changed();
            }
        }
        catch
        {
            // The panel will re-load on open.
        }
    }

    [RelayCommand]
    private async Task ReprintAsync(CounterTopUpRowViewModel? row)
    {
        if (row is null || !row.CanReprint) return;
        // RunAsync returns true only when the call finished without an exception.
        var ok = await RunAsync(async ct => await _ctx.Api.ReprintLoyaltyCounterTopUpAsync(row.Id, ct));
        if (ok)
        {
            Message = Strings.TopUp_Reprinted;
            await ReloadAfterChangeAsync();
        }
    }

    [RelayCommand]
    private async Task VoidAsync(CounterTopUpRowViewModel? row)
    {
        if (row is null || !row.CanVoid) return;
        var reason = await AskReasonAsync(Strings.TopUp_VoidReasonTitle,
            [Strings.TopUp_VoidReasonWrongAmount, Strings.TopUp_VoidReasonWrongMember]);
        if (reason is null) return;
        // The PIN is asked for after the reason; cancelling either dialog stops the void before
        // any API call.
        var pin = await _ctx.Dialogs.AskSecretPinAsync(Strings.TopUp_CloudPinTitle, Strings.TopUp_VoidCloudPinHint);
        if (pin is null) return;

        LoyaltyCounterTopUpDto? voided = null;
        var ok = await RunAsync(async ct =>
        {
            // The approval runner supplies the value passed as kasaPin; voided is set only when
            // the approval completes, so an incomplete approval shows no message and causes no
            // reload.
            var resolved = await _ctx.Approvals.RunAsync(
                Permission.RefundPayment,
                Strings.TopUp_VoidAction,
                kasaPin => _ctx.Api.VoidLoyaltyCounterTopUpAsync(
                    row.Id,
                    new LoyaltyCounterTopUpVoidRequest { Reason = reason, ManagerPin = pin },
                    kasaPin,
                    ct),
                true);
            if (resolved.Completed) voided = resolved.Value;
        });
        if (!ok || voided is null) return;

        // A cash void reports the refunded amount, formatted with "TRY"; any other method gets the
        // generic message.
        Message = voided.Method == CounterTopUpMethod.Cash
            ? string.Format(Strings.TopUp_VoidedCash, Money.Format(voided.Amount, "TRY"))
            : Strings.TopUp_Voided;
        await ReloadAfterChangeAsync();
    }

    [RelayCommand]
    private async Task AbandonAsync(CounterTopUpRowViewModel? row)
    {
        if (row is null || !row.CanAbandon) return;

        // Abandon needs an explicit danger confirmation before the reason, and unlike void asks
        // for no PIN.
        if (!await _ctx.Dialogs.ConfirmAsync(
                Strings.TopUp_AbandonReasonTitle,
                string.Format(Strings.TopUp_AbandonConfirm, row.ReceiptNo),
                Strings.TopUp_AbandonConfirmOk,
                Strings.Common_Cancel,
                danger: true))
        {
            return;
        }

        var reason = await AskReasonAsync(Strings.TopUp_AbandonReasonTitle,
            [Strings.TopUp_AbandonReasonVerified, Strings.TopUp_AbandonReasonRefunded]);
        if (reason is null) return;

        LoyaltyCounterTopUpDto? resolved = null;
        var ok = await RunAsync(async ct =>
        {
            var r = await _ctx.Approvals.RunAsync(
                Permission.RefundPayment,
                Strings.TopUp_AbandonAction,
                kasaPin => _ctx.Api.AbandonLoyaltyCounterTopUpAsync(
                    row.Id,
                    new AbandonCounterTopUpRequest { Reason = reason },
                    kasaPin,
                    ct),
                true);
            if (r.Completed) resolved = r.Value;
        });
        if (!ok || resolved is null) return;

        Message = Strings.TopUp_Abandoned;
        await ReloadAfterChangeAsync();
    }

    /// <summary>
    /// A void/abandon reason must be at least five characters long; a shorter one is
    /// rejected with a message and asked for again.
    /// </summary>
    private async Task<string?> AskReasonAsync(string title, IReadOnlyList<string> presets)
    {
        // Repeats until the reason is valid or the dialog is cancelled: " ok " trims to "ok",
        // which is 2 characters, so a message is shown and the question is asked again; "wrong
        // till" is returned as is.
        while (true)
        {
            var reason = await _ctx.Dialogs.AskReasonAsync(title, presets);
            if (reason is null)
            {
                return null;
            }

            var trimmed = reason.Trim();
            if (trimmed.Length >= 5)
            {
                return trimmed;
            }

            await _ctx.Dialogs.ShowMessageAsync(title, Strings.TopUp_ReasonShort, true);
        }
    }

    private async Task<bool> RunAsync(Func<CancellationToken, Task> work)
    {
        IsBusy = true;
        // Clears the previous action's message so it is not shown with this result.
        Message = null;
        try
        {
            await work(_token());
            return true;
        }
        catch (OperationCanceledException)
        {
            // A cancellation fails silently, without the error handler.
            return false;
        }
        catch (Exception ex)
        {
            await _ctx.Errors.HandleAsync(ex, nameof(CounterTopUpPanelViewModel));
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
