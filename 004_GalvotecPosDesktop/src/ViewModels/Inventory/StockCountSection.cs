/*
 * Runs a stock-count screen through three modes: the Start form, Entry and Done. LoadAsync fills
 * default start choices and the list of pending counts. StartAsync builds the item list for the
 * chosen scope and opens a count document on the server; ResumeAsync reopens a pending one. Both
 * go through OpenCount, which builds Rows, and ApplyDocument, which merges server lines into Rows.
 * In Entry, a keypad or barcode picks a row and sends one counted line, and the returned document
 * is reapplied. Approve and cancel ask for a permission PIN and end in Done; Summary is recomputed
 * from Rows and drives CanApprove and SummaryText.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>Sayım: bir depo seçilir, her ürünün sistem miktarı belgeden gelir,
/// yalnız sayılan miktar girilir; fark ve tutar kendiliğinden çıkar.</summary>
public sealed partial class StockCountSection : StockSection
{
    public StockCountSection(InventoryContext c)
        : base(StockSectionKind.Counts, Strings.Stk_SecCounts, "\uE8EF", c)
    {
        Keypad = new KeypadModel(maxDecimals: StockUnits.QuantityDecimals);
        // The returned task is discarded so the event handler does not wait; this is the same
        // entry path that HandleKey uses for Enter.
        Keypad.Submitted += (_, _) => _ = EnterCountAsync();
    }

    /// <summary>
    /// LoadAsync picks the first entry (All) as the default scope.
    /// </summary>
    public IReadOnlyList<Choice<CountScope>> Scopes { get; } =
    [
        new(CountScope.All,      Strings.Cnt_ScopeAll),
        new(CountScope.Group,    Strings.Cnt_ScopeGroup),
        new(CountScope.Critical, Strings.Cnt_ScopeCritical),
        new(CountScope.Empty,    Strings.Cnt_ScopeEmpty),
    ];

    // ---- evre
    [ObservableProperty] private CountMode _mode = CountMode.Start;

    // ---- başlangıç formu
    [ObservableProperty] private WarehouseDto? _startWarehouse;
    [ObservableProperty] private Choice<CountScope>? _scope;
    [ObservableProperty] private string? _scopeGroup;
    [ObservableProperty] private string? _note;
    /// <summary>
    /// Filled by a single query in LoadAsync; ResumeAsync is given one of these summaries.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<StockDocumentSummaryDto> _pending = [];

    // ---- çalışma
    [ObservableProperty] private StockDocumentDto? _count;
    /// <summary>
    /// Sorted by group, then name, when a count is opened; rows added later by ApplyDocument or a
    /// barcode scan go to the end.
    /// </summary>
    public ObservableCollection<CountRow> Rows { get; } = [];
    [ObservableProperty] private CountRow? _selectedRow;
    [ObservableProperty] private IReadOnlyList<UnitOption> _rowUnits = [];
    [ObservableProperty] private UnitOption? _rowUnit;
    [ObservableProperty] private string _barcode = string.Empty;
    /// <summary>
    /// Starts at all zeros so SummaryText can be formatted before any count is open.
    /// </summary>
    [ObservableProperty] private CountSummary _summary = new(0, 0, 0, 0, 0, 0);
    [ObservableProperty] private string? _resultText;

    public KeypadModel Keypad { get; }
    /// <summary>
    /// Re-raised from OnAccessChanged, OnCountChanged and OnSummaryChanged, because it reads all
    /// three.
    /// </summary>
    public bool CanApprove => Access.CanApproveCount && Count?.Status == StockDocumentStatus.Pending
                              && Summary.CountedCount > 0;
    public bool CanEnter => Access.CanCount && Count?.Status == StockDocumentStatus.Pending;

    /// <summary>
    /// Only a positive net value gets an explicit "+"; a zero net value is shown with no sign.
    /// </summary>
    public string SummaryText => string.Format(Strings.Cnt_Summary,
        Summary.CountedCount, Summary.LineCount,
        Money.Format(Summary.ShortValue), Money.Format(Summary.OverValue),
        (Summary.NetValue > 0 ? "+" : string.Empty) + Money.Format(Summary.NetValue));

    /// <summary>
    /// Uses the row's own unit label when no unit option is selected.
    /// </summary>
    public string SelectedHint => SelectedRow is null
        ? Strings.Cnt_SelectRow
        : string.Format(Strings.Cnt_EnterFor, SelectedRow.Name,
                        RowUnit?.Label ?? SelectedRow.UnitLabel);

    /// <summary>
    /// The ??= assignments keep the user's earlier start choices across reloads, such as the one
    /// after NewCountAsync. The warehouse prefers a Main-kind one, then any warehouse, and stays
    /// null if the catalog has none.
    /// </summary>
    protected override async Task LoadAsync(CancellationToken ct)
    {
        Scope ??= Scopes[0];
        StartWarehouse ??= Catalog.Warehouses.FirstOrDefault(w =>
                               w.Kind == WarehouseKind.Main) ?? Catalog.Warehouses.FirstOrDefault();
        ScopeGroup ??= Catalog.Groups.FirstOrDefault();

        var open = await Ctx.Api.GetStockDocumentsAsync(new(StockDocumentType.Count,
            StockDocumentStatus.Pending, null, null, null, 1, 20), ct);
        Pending = open.Items;
    }

    protected override void OnAccessChanged()
    {
        OnPropertyChanged(nameof(CanApprove));
        OnPropertyChanged(nameof(CanEnter));
    }

    /// <summary>
    /// A unit cost of 0 falls back to the item's average cost. For example, a row with UnitCost 0
    /// and AverageCost 12.5 values its difference at 12.5 per unit.
    /// </summary>
    private void RefreshSummary()
        => Summary = CountMath.Summarize(Rows.Select(r => (r.System, r.Counted,
            r.UnitCost == 0 ? r.Item.AverageCost : r.UnitCost)));

    /// <summary>Sayım uzayı: seçilen depo + filtre.</summary>
    internal async Task<List<StockItemDto>> ScopeItemsAsync(
        Guid warehouseId, CountScope scope, CancellationToken ct)
    {
        // CountScope.All matches no case and falls through to the warehouse query below the
        // switch.
        switch (scope)
        {
            case CountScope.Empty:
                // boş sayım belgesi açılır
                return [];
            case CountScope.Group:
                // Filters the catalog only, so group items are included whether or not they have
                // stock in the warehouse. StartAsync has already rejected a blank group.
                return Catalog.Items.Where(i => i.Group == ScopeGroup).ToList();
            case CountScope.Critical:
                var critical = await Ctx.Api.GetStockLevelsAsync(warehouseId, null,
                    null, onlyCritical: true, ct);
                // Catalog.Item can return null for ids the catalog lacks; OfType drops those
                // entries.
                return [.. critical.Items.Select(l => Catalog.Item(l.StockItemId))
                                         .OfType<StockItemDto>()];
        }

        // seçili: o depoda stoğu olan + varsayılan deposu seçili olanlar
        var inWarehouse = await Ctx.Api.GetStockLevelsAsync(warehouseId, null,
            null, onlyCritical: false, ct);
        // Keeps only levels that actually list this warehouse.
        var ids = inWarehouse.Items.Where(l => l.Warehouses.Any(w => w.WarehouseId == warehouseId))
            .Select(l => l.StockItemId).ToHashSet();
        // Takes the union of items with a level here and items whose default warehouse is this
        // one, so the count still lists default items that have no stock record.
        return Catalog.Items.Where(i => ids.Contains(i.Id)
            || (i.DefaultWarehouseId == warehouseId)).ToList();
    }

    [RelayCommand]
    private async Task StartAsync()
    {
        // Checks run in order (permission, warehouse, group), and only the first failure is
        // reported.
        if (!Access.CanCount) { Error(Strings.Stk_ReadOnly); return; }
        if (StartWarehouse is not { } wh) { Error(Strings.Doc_WarehouseRequired); return; }
        var scope = Scope?.Value ?? CountScope.All;
        if (scope == CountScope.Group && string.IsNullOrWhiteSpace(ScopeGroup))
        { Error(Strings.Cnt_GroupRequired); return; }

        StockDocumentDto? doc = null;
        List<StockItemDto>? items = null;
        // The items are computed before the document is created. If ScopeItemsAsync throws,
        // StartCountAsync is not reached.
        var ok = await C.Run(async ct =>
        {
            items = await ScopeItemsAsync(wh.Id, scope, ct);
            doc = await Ctx.Api.StartCountAsync(new StartCountRequest
            {
                WarehouseId = wh.Id,
                Note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim(),
            }, ct);
        });
        // items is assigned before doc, so a non-null doc implies non-null items.
        if (!ok || doc is null) return;
        OpenCount(doc, items!);
        // The row count also includes any document lines that ApplyDocument added.
        Info(string.Format(Strings.Cnt_Started, doc.Code, wh.Name, Rows.Count));
    }

    [RelayCommand]
    private async Task ResumeAsync(StockDocumentSummaryDto? summary)
    {
        if (summary is null) return;
        StockDocumentDto? doc = null;
        // An empty item list means rows come only from the document's existing lines.
        if (await C.Run(async ct => doc = await Ctx.Api.GetCountAsync(summary.Id, ct))
            && doc is not null)
            OpenCount(doc, []);
    }

    private void OpenCount(StockDocumentDto doc, IEnumerable<StockItemDto> items)
    {
        Count = doc;
        Rows.Clear();
        foreach (var i in items.OrderBy(x => x.Group).ThenBy(x => x.Name, StringComparer.CurrentCulture))
            Rows.Add(new CountRow(i));
        ApplyDocument(doc);
        // A resumed document that is no longer Pending opens read-only in Done.
        Mode = doc.Status == StockDocumentStatus.Pending ? CountMode.Entry : CountMode.Done;
        // Selects the first uncounted row, else the first row, else nothing.
        SelectedRow = Rows.FirstOrDefault(r => !r.IsCounted) ?? Rows.FirstOrDefault();
        ResultText = null;
    }

    /// <summary>Belgenin satırları listeye işlenir, özet yeniden hesaplanır.</summary>
    internal void ApplyDocument(StockDocumentDto doc)
    {
        // Rows are matched by stock item id. Rows with no matching line are left unchanged rather
        // than removed.
        Count = doc;
        foreach (var l in doc.Lines)
        {
            var row = Rows.FirstOrDefault(r => r.Item.Id == l.StockItemId);
            if (row is null)
            {
                // listede yoktu (örn. filtre dışındaydı) — eklenir
                var item = Catalog.Item(l.StockItemId) ?? new StockItemDto(l.StockItemId,
                    l.StockItemName, null, null, null, StockItemKind.Resale,
                    l.StockUnit, null, false, null, l.UnitCost, l.UnitCost, true,
                    [], 0, StockLevelStatus.Ok, null, null, null);
                row = new CountRow(item);
                Rows.Add(row);
            }
            // The server line overwrites the row's values, whether the row already existed or was
            // just added.
            row.Apply(l);
        }
        RefreshSummary();
    }

    [RelayCommand]
    internal async Task EnterCountAsync()
    {
        // Returns without a message when there is nothing to enter or no unit is chosen.
        if (!CanEnter || Count is not { } doc || SelectedRow is not { } row
            || RowUnit is not { } ru)
            return;
        // An empty or negative value is rejected; zero is allowed as a real count.
        if (Keypad.Value is not { } counted || counted < 0)
        { Error(Strings.Cnt_ValueRequired); return; }

        StockDocumentDto? updated = null;
        var ok = await C.Run(async ct =>
        {
            var request = new CountLinesRequest
            {
                Lines =
                [
                    new CountLineRequest
                    {
                        // Exactly one of Unit or ConversionId is sent: the plain unit when the
                        // option has no conversion, otherwise the conversion id.
                        StockItemId = row.Item.Id,
                        CountedQuantity = counted,
                        Unit = ru.ConversionId is null ? ru.Unit : null,
                        ConversionId = ru.ConversionId,
                    },
                ],
            };
            updated = await Ctx.Api.SetCountLinesAsync(doc.Id, request, ct);
        });
        if (!ok || updated is null) return;
        // The server's document is the source of truth, so rows and the summary are rebuilt from
        // it rather than edited locally.
        ApplyDocument(updated);
        Keypad.Clear();
        Message = null;

        // sayım hızlı gider: bir sonraki sayılmamış satıra geç
        var index = Rows.IndexOf(row);
        // Moves forward to the next uncounted row and wraps to the first one. For example, with
        // rows A, B and C and C already counted, entering B selects A. If every row is counted,
        // the selection stays on the same row.
        SelectedRow = Rows.Skip(index + 1).FirstOrDefault(r => !r.IsCounted)
                      ?? Rows.FirstOrDefault(r => !r.IsCounted) ?? row;
    }

    // ---- barkodçu / tuş takımı
    public override bool HandleText(string text)
        => Mode == CountMode.Entry && Keypad.HandleText(text);

    /// <summary>
    /// On Enter, a typed barcode takes priority over a keypad value. Only Back is forwarded to the
    /// keypad, and other keys report as unhandled.
    /// </summary>
    public override bool HandleKey(Key key)
    {
        if (Mode != CountMode.Entry) return false;
        if (key == Key.Enter)
        {
            if (!string.IsNullOrWhiteSpace(Barcode)) { FindByBarcode(); return true; }
            if (Keypad.HasValue) { _ = EnterCountAsync(); return true; }
            return false;
        }
        return key == Key.Back && Keypad.HandleKey(key);
    }

    [RelayCommand]
    private void FindByBarcode()
    {
        // The barcode is cleared only on success, so an unknown code stays visible with its error.
        if (string.IsNullOrWhiteSpace(Barcode)) return;
        var item = Catalog.Find(Barcode);
        if (item is null) { Error(string.Format(Strings.Doc_ItemNotFound, Barcode)); return; }
        Barcode = string.Empty;
        var row = Rows.FirstOrDefault(r => r.Item.Id == item.Id);
        if (row is null)
        {
            // sayım dışı ürün — sayıma eklenir
            row = new CountRow(item);
            // The new row exists only locally until a count is entered for it.
            Rows.Add(row);
            RefreshSummary();
        }
        SelectedRow = row;
    }

    [RelayCommand]
    private async Task RemoveRowAsync(CountRow? row)
    {
        if (row is null || Count is not { } doc) return;
        // A counted row is removed on the server first and only removed locally after that
        // succeeds.
        if (row.IsCounted)
        {
            // sayılmış satır belgeden de çıkarılır
            StockDocumentDto? updated = null;
            if (!await C.Run(async ct => updated = await Ctx.Api.SetCountLinesAsync(doc.Id,
                    new CountLinesRequest { RemoveItemIds = [row.Item.Id] }, ct)) || updated is null)
                return;
            // The row is removed before ApplyDocument. If the returned document still held the
            // line, ApplyDocument would add it back as a new row.
            Rows.Remove(row);
            ApplyDocument(updated);
        }
        else
        {
            Rows.Remove(row);
            RefreshSummary();
        }
    }

    [RelayCommand]
    private async Task ApproveAsync()
    {
        if (Count is not { } doc || !CanApprove) return;
        // Takes a snapshot so the confirmation message and the values checked stay consistent.
        var summary = Summary;
        var msg = string.Format(Strings.Cnt_ApproveConfirm,
            summary.CountedCount, Money.Format(summary.ShortValue),
            Money.Format(summary.OverValue),
            (summary.NetValue > 0 ? "+" : string.Empty) + Money.Format(summary.NetValue));
        if (summary.MissingCount > 0)
            msg += "\n" + string.Format(Strings.Cnt_MissingWarning, summary.MissingCount);
        if (!await Ctx.Dialogs.ConfirmAsync(string.Format(Strings.Cnt_ApproveTitle, doc.Code),
                msg, Strings.Cnt_Approve)) return;

        // Created once per approval attempt, so retries inside IdempotentRetry reuse the same
        // token; pressing Approve again creates a new one.
        var token = IdempotencyToken.New();
        StockDocumentDto? posted = null;
        var ok = await C.Run(async ct =>
        {
            var r = await Ctx.Approvals.RunAsync(Permission.StockApproveCount,
                string.Format(Strings.Cnt_ApproveTitle, doc.Code),
                pin => IdempotentRetry.RunAsync(token,
                    t => Ctx.Api.ApproveCountAsync(doc.Id, pin, t, ct), ct: ct));
            // If the approval prompt is not completed, posted stays null and the method returns
            // without changes.
            if (r.Completed) posted = r.Value;
        });
        if (!ok || posted is null) return;
        ApplyDocument(posted);
        Mode = CountMode.Done;
        // A null difference counts as zero, so only lines with a nonzero difference are counted.
        var diffLines = posted.Lines.Count(l => l.Difference.GetValueOrDefault() != 0);
        ResultText = string.Format(Strings.Cnt_Approved,
            posted.Code, diffLines,
            Money.Format(posted.Lines.Sum(l => l.DifferenceValue.GetValueOrDefault())),
            posted.ApprovedByName ?? "-");
        Info(ResultText);
        // Forces a catalog reload so later screens see the updated stock levels.
        await Catalog.EnsureAsync(CancellationToken.None, force: true); // stok düzeyi değişti
    }

    [RelayCommand]
    private async Task CancelCountAsync()
    {
        // Cancelling needs approve-count permission, not plain count permission.
        if (Count is not { } doc || doc.Status != StockDocumentStatus.Pending
            || !Access.CanApproveCount) return;
        var reason = await Ctx.Dialogs.AskReasonAsync(
            string.Format(Strings.Cnt_CancelTitle, doc.Code),
            [Strings.Cnt_CancelWrongWarehouse, Strings.Cnt_CancelRedo]);
        // A null reason means the dialog was dismissed; a blank reason is sent as null.
        if (reason is null) return;

        StockDocumentDto? cancelled = null;
        var ok = await C.Run(async ct =>
        {
            var r = await Ctx.Approvals.RunAsync(Permission.StockApproveCount,
                string.Format(Strings.Cnt_CancelTitle, doc.Code),
                pin => Ctx.Api.CancelCountAsync(doc.Id, new CancelCountRequest
                {
                    Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
                }, pin, ct));
            if (r.Completed) cancelled = r.Value;
        });
        if (!ok || cancelled is null) return;
        // Count is set directly instead of through ApplyDocument, so Rows and Summary keep their
        // last state.
        Count = cancelled;
        Mode = CountMode.Done;
        ResultText = string.Format(Strings.Cnt_Cancelled, cancelled.Code);
        Info(ResultText);
    }

    [RelayCommand]
    private async Task NewCountAsync()
    {
        // Clears the working state; ReloadAsync then runs LoadAsync, which keeps the previous
        // start-form choices.
        Mode = CountMode.Start;
        Count = null;
        Rows.Clear();
        SelectedRow = null;
        ResultText = null;
        await ReloadAsync();
    }

    partial void OnCountChanged(StockDocumentDto? value)
    {
        OnPropertyChanged(nameof(CanApprove));
        OnPropertyChanged(nameof(CanEnter));
    }

    /// <summary>
    /// Switching rows rebuilds the unit options, picks the first one and clears the keypad, so a
    /// partly typed value is discarded.
    /// </summary>
    partial void OnSelectedRowChanged(CountRow? value)
    {
        RowUnits = value is null ? [] : StockUnits.OptionsFor(value.Item);
        RowUnit = RowUnits.FirstOrDefault();
        Keypad.Clear();
        OnPropertyChanged(nameof(SelectedHint));
    }

    partial void OnRowUnitChanged(UnitOption? value) => OnPropertyChanged(nameof(SelectedHint));

    /// <summary>
    /// SummaryText and CanApprove both read Summary and are re-raised together.
    /// </summary>
    partial void OnSummaryChanged(CountSummary value)
    {
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(CanApprove));
    }
}
