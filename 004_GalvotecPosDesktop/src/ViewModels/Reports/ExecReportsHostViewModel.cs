using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Domain.Pdf;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels.Reports;

/// <summary>
/// Executive report menu — one reachable menu for the owner and the
/// operations manager. Tabs are capability-declared and read DTOs the server
/// (or an aggregator) produced: no client-side profit, tax, closing, or stock
/// math, no stock write, no sync. Print and export build the
/// shared PDF layout from the screen's own filter, so the printout/file/share,
/// hand-print, device, and browser-download routes all carry the same
/// brand; nothing outside the layout sets a font.
/// </summary>
public sealed partial class ExecTabChip : ObservableObject
{
    /// <summary>The tab behind the chip.</summary>
    public IExecReportTab Tab { get; }

    /// <summary>Stable identifier.</summary>
    public ExecReportTab Key => Tab.Key;

    /// <summary>Chip caption.</summary>
    public string Title => Tab.Title;

    [ObservableProperty] private bool _isSelected;

    /// <summary>Maps one tab.</summary>
    /// <param name="tab">The tab behind the chip.</param>
    public ExecTabChip(IExecReportTab tab) => Tab = tab;
}

/// <summary>The owner/restaurant-manager report menu host.</summary>
public sealed partial class ExecReportsHostViewModel : PageViewModel
{
    private readonly List<IExecReportTab> _all;
    private readonly IExecFilterStore _store;
    private readonly IReportFileService _files;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Dictionary<IExecReportTab, ExecReportFilter> _loaded = [];
    private string? _business;
    private bool _initialized;

    /// <summary>Wires the host.</summary>
    /// <param name="ctx">Page context.</param>
    /// <param name="tabs">Every concrete tab.</param>
    /// <param name="store">Remembered crossing between entries.</param>
    /// <param name="files">OS file and print hand-off.</param>
    /// <param name="clock">Injectable clock for tests.</param>
    public ExecReportsHostViewModel(
        PageContext ctx,
        IEnumerable<IExecReportTab> tabs,
        IExecFilterStore store,
        IReportFileService files,
        Func<DateTimeOffset>? clock = null)
        : base(ctx)
    {
        // Sorting by key fixes the chip order regardless of the order in which the tabs were
        // injected.
        _all = [.. tabs.OrderBy(t => t.Key)];
        _store = store;
        _files = files;
        _clock = clock ?? (() => DateTimeOffset.Now);

        Filter = new ExecFilterBarViewModel(store);
        // Any filter change re-captures the crossing and force-reloads the selected tab only.
        // Other tabs reload when they are next selected, through the filter comparison in
        // LoadSelectedAsync.
        Filter.Changed += (_, _) => ReloadAsync();

        foreach (var tab in _all)
        {
            tab.PropertyChanged += (_, e) =>
            {
                // Availability can change at runtime, so the chip row is rebuilt whenever a tab
                // reports it.
                if (e.PropertyName == nameof(IExecReportTab.IsAvailable)) RefreshTabs();
            };
            if (tab is IExecReportTabLink link)
                link.OpenTabRequested += key => OpenTabAsync(key);
        }

        RefreshTabs();
    }

    /// <inheritdoc />
    public override string Title => "Raporlar";

    /// <summary>The shared filter bar.</summary>
    public ExecFilterBarViewModel Filter { get; }

    /// <summary>
    /// Whether the menu is reachable at all. The owner always passes (the
    /// server grants the manager role); this is also the tile gate, so a role
    /// without the permission never enters.
    /// </summary>
    public bool CanView =>
        Ctx.Session.Has(Permission.ViewReports) || _all.Any(t => t.IsAvailable);

    /// <summary>True when at least one executive chip is present.</summary>
    /// <remarks>Drives the chip-row visibility directly: binding it to the
    /// read-only <see cref="ObservableCollection{T}.Count"/> of the chips
    /// collection left the row invisible in practice although the collection
    /// did fill, so the hidden state never cleared.</remarks>
    public bool HasTabs => TabChips.Count > 0;

    /// <summary>True when the selected tab can export.</summary>
    public bool CanExport => Selected is { HasData: true } && !IsLoading;

    /// <summary>The visible chips — ledger order, gated by static access and runtime availability.</summary>
    public ObservableCollection<ExecTabChip> TabChips { get; } = [];

    /// <summary>The selected tab.</summary>
    [ObservableProperty] private IExecReportTab? _selected;

    /// <summary>True while the classic report group is shown instead of a chip.</summary>
    [ObservableProperty] private bool _showClassic;

    /// <summary>A short report: the slow-load notice or a local export failure.</summary>
    [ObservableProperty] private string? _notice;

    /// <summary><see cref="Notice"/> is an error (styled accordingly).</summary>
    [ObservableProperty] private bool _noticeIsError;

    /// <summary>True while a report is refreshing.</summary>
    [ObservableProperty] private bool _isLoading;

    partial void OnSelectedChanged(IExecReportTab? value)
    {
        OnPropertyChanged(nameof(CanExport));
    }

    private void RefreshTabs()
    {
        // Keeps the selection from before the rebuild. Chips are new objects each time, so
        // selection is matched by tab reference.
        var current = Selected;
        TabChips.Clear();
        foreach (var tab in _all.Where(t => t.IsAvailable))
            TabChips.Add(new ExecTabChip(tab) { IsSelected = ReferenceEquals(tab, current) });

        // A selected tab that became unavailable is cleared so nothing reads a hidden report.
        if (current is not null && !current.IsAvailable) Selected = null;
        OnPropertyChanged(nameof(HasTabs));
    }

    /// <inheritdoc />
    public override async Task OnNavigatedToAsync()
    {
        // Returns early when there is no permission and no available tab. In that case it never
        // touches the filter options or the selection.
        if (!CanView) return;
        RefreshTabs();
        if (TabChips.Count == 0)
        {
            ShowClassic = true;
            return;
        }

        // Stays true when already initialised. It becomes false only when the first options load
        // fails.
        var ready = true;
        if (!_initialized)
        {
            ready = await RunAsync(async ct =>
            {
                // Without the report permission, the bar gets an empty, disabled option set
                // instead of a server call.
                var options = Ctx.Session.Has(Permission.ViewReports)
                    ? await Ctx.Api.GetExecFilterOptionsAsync(ct)
                    : new ExecFilterOptionsDto([], [], [], DateOnly.FromDateTime(DateTime.Today), 5, HasCostAccess: false);
                Filter.Initialize(options);
                // A missing restaurant name is tolerated here and the PDF falls back to the
                // default brand. Cancellation still propagates.
                try { _business = (await Ctx.Api.GetServerInfoAsync(ct)).RestaurantName; }
                catch (Exception ex) when (ex is not OperationCanceledException) { _business = null; }
            });
            // A failed initialisation leaves the flag false, so the next visit tries again.
            _initialized = ready;
        }

        if (!ready) return;
        // A tab requested from elsewhere takes priority over the last remembered tab. It is
        // consumed once, so later visits fall back to the remembered one.
        var target = _store.PendingTab ?? _store.State?.Tab;
        // An explicit request leaves the classic group. A plain return keeps whatever group was
        // showing.
        if (_store.PendingTab is not null) ShowClassic = false;
        _store.PendingTab = null;
        var chip = target is { } key
            ? TabChips.FirstOrDefault(c => c.Key == key)
            : null;
        // If the target tab is no longer visible, the first chip is used instead.
        chip ??= TabChips.FirstOrDefault();
        if (chip is not null && !ShowClassic) await SelectAsync(chip.Tab);
    }

    [RelayCommand]
    private async Task SelectTabAsync(ExecTabChip? chip)
    {
        if (chip is null) return;
        ShowClassic = false;
        await SelectAsync(chip.Tab);
    }

    [RelayCommand]
    private void ShowClassicGroup()
    {
        ShowClassic = true;
        foreach (var chip in TabChips) chip.IsSelected = false;
    }

    /// <summary>
    /// Selects a tab and refreshes when its filter changed or it holds nothing
    /// yet. No other tab is touched. The tab is chosen only once its filter
    /// snapshot and crossing are remembered, so a failed snapshot cannot
    /// switch the menu and leave the visible report reading a different
    /// filter.</summary>
    public async Task SelectAsync(IExecReportTab tab, bool force = false)
    {
        // The tab is selected before the snapshot is tried, so a failed capture still switches the
        // menu. It only skips the load.
        Selected = tab;
        foreach (var chip in TabChips) chip.IsSelected = ReferenceEquals(chip.Tab, tab);
        Filter.ApplyCapabilities(tab);
        Notice = null;
        // When capture throws, the remembered crossing keeps its previous value and no load
        // starts. The failure notice then stays visible.
        if (!TryRemember(tab.Key)) return;
        await LoadSelectedAsync(force);
    }

    /// <summary>
    /// Captures the visible filter into the remembered crossing. A capture
    /// that throws keeps the previous remembered state, so the next movement
    /// reloads every tab against a still-truthful crossing rather than a
    /// half-written one.</summary>
    private bool TryRemember(ExecReportTab? key)
    {
        try
        {
            _store.State = Filter.Capture(key);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Fail("Rapor süzgeçleri yüklenemedi. Süzgeçleri temizleyip yeniden deneyin.");
            return false;
        }
    }

    /// <summary>Opens a sibling tab from a link (commission total → history).</summary>
    public async Task OpenTabAsync(ExecReportTab key)
    {
        // This key opens its own page instead of a chip in this menu.
        if (key == ExecReportTab.Purchasing)
        {
            await Ctx.Navigator.ToPurchaseAssistantAsync();
            return;
        }
        var chip = TabChips.FirstOrDefault(c => c.Key == key);
        // A link to a tab that is not visible is ignored.
        if (chip is null) return;
        ShowClassic = false;
        await SelectAsync(chip.Tab);
    }

    private Task ReloadAsync()
    {
        // A filter change without a selected tab still captures the crossing, with a null tab. The
        // load then returns at once.
        if (!TryRemember(Selected?.Key)) return Task.CompletedTask;
        return LoadSelectedAsync(force: true);
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadSelectedAsync(force: true);

    private async Task LoadSelectedAsync(bool force)
    {
        var tab = Selected;
        if (tab is null || !CanView) return;
        var filter = Filter.For(tab);
        // Skips the server call only when the tab already holds data and the filter it last loaded
        // with equals the current one. A forced load, such as a filter change or a manual refresh,
        // always fetches.
        if (!force && tab.HasData && _loaded.TryGetValue(tab, out var have) && have == filter) return;

        IsLoading = true;
        // CanExport depends on IsLoading, which is a plain field, so its change is raised by hand
        // on both sides of the load.
        OnPropertyChanged(nameof(CanExport));
        try
        {
            await RunAsync(async ct =>
            {
                await tab.LoadAsync(filter, ct);
                // Records the filter only if the tab is still selected when the load finishes. A
                // tab the user left mid-load is then refetched on its next visit instead of being
                // taken as up to date.
                if (ReferenceEquals(Selected, tab)) _loaded[tab] = filter;
            });
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(CanExport));
        }
    }

    private async Task<(byte[] Bytes, string FileName)?> BuildPdfAsync()
    {
        var tab = Selected;
        // Export needs loaded data. It returns null without a notice, the same as a cancelled
        // build.
        if (tab is null || !tab.HasData) return null;
        var filter = Filter.For(tab);
        var lines = ExecFilterText.Lines(
            filter, Filter.Options, Filter.Today, tab.SupportsCompare, tab.SupportsExtraFilters);
        var context = new ExecPdfContext(
            new PdfBranding(string.IsNullOrWhiteSpace(_business) ? "Lokmo" : _business, null),
            lines,
            _clock());
        try
        {
            // Builds the PDF off the UI thread. Any failure is shown as a notice instead of being
            // thrown.
            var bytes = await Task.Run(() => tab.BuildPdf(context));
            // The file name comes from the tab title and the filter's date range, so the file
            // matches the printed filter lines.
            return (bytes, PdfNaming.FileName(tab.PdfTitle, filter.From, filter.To));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Fail("PDF oluşturulamadı. " + ex.Message);
            return null;
        }
    }

    private void Fail(string text)
    {
        NoticeIsError = true;
        Notice = text;
    }

    private void Info(string text)
    {
        NoticeIsError = false;
        Notice = text;
    }

    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        // A null result means the build already reported its failure or had nothing to export.
        if (await BuildPdfAsync() is not (var bytes, var fileName)) return;
        var path = await Ctx.Dialogs.PickSaveFileAsync(fileName, "PDF (*.pdf)|*.pdf");
        // A cancelled save dialog returns an empty path and ends the command quietly.
        if (string.IsNullOrWhiteSpace(path)) return;

        try { await File.WriteAllBytesAsync(path, bytes); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Fail("PDF oluşturulamadı. " + ex.Message);
            return;
        }
        Info(ExecReportTexts.PdfSaved(path));
        // Opens the file only after the write has succeeded.
        _files.Open(path);
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        if (await BuildPdfAsync() is not (var bytes, var fileName)) return;
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "Lokmo-Raporlar");
            // Creates the temporary folder if it is missing. Existing files with the same name are
            // overwritten.
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, fileName);
            await File.WriteAllBytesAsync(path, bytes);
            // When the print hand-off reports failure, the file is opened so it can be printed by
            // hand.
            if (!_files.Print(path)) _files.Open(path);
            Info(ExecReportTexts.PdfSaved(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Fail("PDF oluşturulamadı. " + ex.Message);
        }
    }
}
