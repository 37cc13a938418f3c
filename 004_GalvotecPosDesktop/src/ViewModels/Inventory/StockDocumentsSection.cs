/*
 * Drives a stock document screen with three modes: a filtered, paged list; a detail view that can
 * reverse a posted document; and an editor that builds and posts a new document of any type. Mode
 * picks the visible part, and ShowDetail is the shared landing point after opening, reversing or
 * posting. The computed Type decides which header fields show, whether lines carry price and VAT,
 * and which API call PostAsync makes. A new document keeps one idempotency key from New until a
 * confirmed post. After a reversal or post, the catalog cache is force-refreshed before the detail
 * is shown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels.Admin;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>
/// Belge hareketleri (053): tüm kayıt hareketlerinin gerçekleştiği tek yer. Listede
/// tür/durum/tarih filtresi ve sayfalama; detayda belgeyi tersleyen "ters kayıt" düzeltmesi;
/// yeni belgede tüm belge türleri tek ekranda. Her gönderim tarayıcıya üretilen, yeniden
/// denemede değişmeyen anahtarla gider — istemci "emin değilim" derse belge iki kez işlenmez.
/// </summary>
public sealed partial class StockDocumentsSection : StockSection
{
    /// <summary>
    /// Key for the document being edited. It is set in New, recreated lazily in PostAsync if null,
    /// and cleared only after a confirmed post, so a failed or uncertain attempt that the user
    /// retries sends the same key again.
    /// </summary>
    private IdempotencyToken? _postToken;

    /// <summary>
    /// The first entry carries a null value meaning "no type filter". LoadAsync selects it by
    /// default and the null goes into the query unchanged. The other entries follow the enum's
    /// declaration order, as do the status entries below.
    /// </summary>
    public IReadOnlyList<Choice<StockDocumentType?>> TypeFilters { get; } =
        new[] { new Choice<StockDocumentType?>(null, Strings.Doc_AllTypes) }
            .Concat(Enum.GetValues<StockDocumentType>().Select(t =>
                new Choice<StockDocumentType?>(t, StockTexts.Of(t))))
            .ToList();

    public IReadOnlyList<Choice<StockDocumentStatus?>> StatusFilters { get; } =
        new[] { new Choice<StockDocumentStatus?>(null, Strings.Doc_AllStatuses) }
            .Concat(Enum.GetValues<StockDocumentStatus>().Select(s =>
                new Choice<StockDocumentStatus?>(s, StockTexts.Of(s))))
            .ToList();

    /// <summary>Yeni belgede seçilebilen türler (düzeltme ters kayıtla yapılır, ayrı türü yoktur).</summary>
    public IReadOnlyList<Choice<StockDocumentType>> NewTypes { get; } =
        Enum.GetValues<StockDocumentType>()
            .Select(t => new Choice<StockDocumentType>(t, StockTexts.Of(t))).ToList();

    /// <summary>
    /// New preselects the first entry, so the enum's order decides the default waste reason.
    /// </summary>
    public IReadOnlyList<Choice<WasteReason>> WasteReasons { get; } =
        Enum.GetValues<WasteReason>().Select(r => new Choice<WasteReason>(r, StockTexts.Of(r))).ToList();

    /// <summary>
    /// Passes the section kind, title and an icon glyph to the base. Data arrives later through
    /// LoadAsync.
    /// </summary>
    public StockDocumentsSection(InventoryContext c)
        : base(StockSectionKind.Documents, Strings.Stk_SecDocuments, "\uE8A5", c)
    {
    }

    /// <summary>
    /// Switches between List, Detail and New. Only ShowDetail, BackAsync, New and CancelNew change
    /// it.
    /// </summary>
    [ObservableProperty] private DocumentsMode _mode;

    // — liste —
    [ObservableProperty] private Choice<StockDocumentType?>? _typeFilter;
    [ObservableProperty] private Choice<StockDocumentStatus?>? _statusFilter;
    /// <summary>
    /// Defaults to the last 30 days up to today. Only the date part reaches the query, through
    /// DateOnly.FromDateTime.
    /// </summary>
    [ObservableProperty] private DateTime? _from = DateTime.Today.AddDays(-30), _to = DateTime.Today;
    /// <summary>
    /// 1-based. Applying a filter resets it to 1, and the paging commands move it by one before
    /// reloading.
    /// </summary>
    [ObservableProperty] private int _page = 1;
    /// <summary>
    /// Built from the server's reply rather than from Page, so it shows what was actually returned.
    /// </summary>
    [ObservableProperty] private string _pageText = string.Empty;
    [ObservableProperty] private bool _hasNext;
    [ObservableProperty] private IReadOnlyList<StockDocumentSummaryDto> _rows = [];

    // — detay —
    [ObservableProperty] private StockDocumentDto? _detail;
    [ObservableProperty] private IReadOnlyList<InfoRow> _detailRows = [];
    [ObservableProperty] private IReadOnlyList<DocLineRow> _detailLines = [];

    // — yeni —
    [ObservableProperty] private Choice<StockDocumentType>? _newType;
    [ObservableProperty] private WarehouseDto? _warehouse;
    [ObservableProperty] private WarehouseDto? _targetWarehouse;
    [ObservableProperty] private SupplierDto? _supplier;
    [ObservableProperty] private string? _supplierName;
    [ObservableProperty] private string? _invoiceNo;
    [ObservableProperty] private DateTime? _invoiceDate = DateTime.Today;
    [ObservableProperty] private Choice<WasteReason>? _wasteReason;
    [ObservableProperty] private string? _branchCode;
    [ObservableProperty] private string? _externalReference;
    [ObservableProperty] private string? _note;
    [ObservableProperty] private string _quickAdd = string.Empty;

    /// <summary>
    /// Editable lines of the new document. Lines whose Item is still null stay on screen but are
    /// skipped by validation and posting.
    /// </summary>
    public ObservableCollection<DocLineEdit> Lines { get; } = [];

    /// <summary>
    /// Falls back to Purchase when nothing is chosen, so the visibility flags and the post switch
    /// always have a type to work from.
    /// </summary>
    public StockDocumentType Type => NewType?.Value ?? StockDocumentType.Purchase;
    public bool ShowSupplier => Type is StockDocumentType.Purchase or StockDocumentType.SupplierReturn;
    public bool ShowInvoiceDate => Type == StockDocumentType.Purchase;
    public bool ShowTarget => Type == StockDocumentType.Transfer;
    public bool ShowWaste => Type == StockDocumentType.Waste;
    public bool ShowBranch => Type is StockDocumentType.BranchTransferOut or StockDocumentType.BranchTransferIn;

    /// <summary>
    /// Price and VAT visibility come from DocumentMath. Validate asks DocumentMath.RequiresPrice
    /// separately, because a type may show a price without requiring one.
    /// </summary>
    public bool ShowPrice => DocumentMath.AllowsPrice(Type);

    public bool ShowVat => DocumentMath.AllowsVat(Type);

    /// <summary>Transferde kaynak ambar, diğerlerinde tek ambar.</summary>
    public string WarehouseLabel => Type == StockDocumentType.Transfer
        ? Strings.Doc_FromWarehouse : Strings.Doc_Warehouse;

    /// <summary>
    /// Recomputed on every read by summing each line's own totals. Nothing is cached, so
    /// RaiseTotals only has to announce the change.
    /// </summary>
    public DocumentLineTotals Totals => DocumentMath.Sum(Lines.Select(l => l.Totals));

    /// <summary>
    /// For example, with prices hidden and three lines the text is the line-count format with 3.
    /// Otherwise it shows net, VAT and gross in TRY, and the VAT template is used only when ShowVat
    /// is true.
    /// </summary>
    public string TotalsText => !ShowPrice
        ? string.Format(Strings.Doc_LineCount, Lines.Count)
        : string.Format(ShowVat ? Strings.Doc_TotalsVat : Strings.Doc_Totals,
            Money.Format(Totals.Net, "TRY"), Money.Format(Totals.Vat, "TRY"), Money.Format(Totals.Gross, "TRY"));

    /// <summary>
    /// True only for a posted document that is not itself a reversal (ReversalOfId null), and only
    /// for users allowed to post documents.
    /// </summary>
    public bool CanReverse =>
        Detail is { Status: StockDocumentStatus.Posted, ReversalOfId: null } && Access.CanPostDocuments;

    /// <summary>
    /// The dependent properties have no backing fields, so each is raised by name. Each line then
    /// re-reads the type for its own price and VAT fields, and the totals are raised last because a
    /// price may drop out of the sums.
    /// </summary>
    partial void OnNewTypeChanged(Choice<StockDocumentType>? value)
    {
        foreach (var name in new[] { nameof(Type), nameof(ShowSupplier), nameof(ShowInvoiceDate), nameof(ShowTarget),
                     nameof(ShowWaste), nameof(ShowBranch), nameof(ShowPrice), nameof(ShowVat), nameof(WarehouseLabel) })
            OnPropertyChanged(name);
        foreach (var line in Lines)
            line.RefreshType();
        RaiseTotals();
    }

    /// <summary>
    /// Defaults are set only when the filters are empty, so returning to the section keeps the
    /// user's choices. The current page is reloaded rather than reset.
    /// </summary>
    protected override async Task LoadAsync(CancellationToken ct)
    {
        TypeFilter ??= TypeFilters[0];
        StatusFilter ??= StatusFilters[0];
        await LoadPageAsync(ct);
    }

    private async Task LoadPageAsync(CancellationToken ct)
    {
        // A null filter value leaves that criterion unrestricted in the query.
        var result = await Ctx.Api.GetStockDocumentsAsync(new StockDocumentQuery(
            TypeFilter?.Value, StatusFilter?.Value,
            From is { } f ? DateOnly.FromDateTime(f) : null,
            To is { } t ? DateOnly.FromDateTime(t) : null,
            Page: Page), ct);
        Rows = result.Items;
        HasNext = result.HasNext;
        // Math.Max keeps the page count at least 1. For example, an empty result with TotalPages 0
        // and TotalCount 0 still reads as page 1 of 1.
        PageText = string.Format(Strings.Doc_Page, result.Page, Math.Max(1, result.TotalPages), result.TotalCount);
    }

    [RelayCommand]
    private Task ApplyFilterAsync()
    {
        // Returns to the first page, because the old page number may lie beyond the filtered
        // result.
        Page = 1;
        return C.Run(LoadPageAsync);
    }

    [RelayCommand]
    private Task NextPageAsync()
    {
        // HasNext comes from the last load and stops paging past the end. PrevPage stops at page 1
        // in the same way.
        if (!HasNext) return Task.CompletedTask;
        Page++;
        return C.Run(LoadPageAsync);
    }

    [RelayCommand]
    private Task PrevPageAsync()
    {
        if (Page <= 1) return Task.CompletedTask;
        Page--;
        return C.Run(LoadPageAsync);
    }

    [RelayCommand]
    private async Task OpenAsync(StockDocumentSummaryDto? row)
    {
        if (row is null) return;
        StockDocumentDto? doc = null;
        // C.Run reports success as a bool, and doc is filled inside the lambda. The detail opens
        // only when the run succeeded and the server returned a document.
        if (await C.Run(async ct => doc = await Ctx.Api.GetStockDocumentAsync(row.Id, ct)) && doc is not null)
            ShowDetail(doc);
    }

    /// <summary>
    /// Turns the document into label/value rows, adding optional fields only when present. It
    /// raises CanReverse by hand because that property depends on Detail and is not generated.
    /// </summary>
    internal void ShowDetail(StockDocumentDto d)
    {
        Detail = d;
        var rows = new List<InfoRow>
        {
            new(Strings.Doc_Type, StockTexts.Of(d.Type)),
        };
        rows.Add(new(Strings.Doc_Status, StockTexts.Of(d.Status),
            d.Status is StockDocumentStatus.Reversed or StockDocumentStatus.Cancelled));
        // Joins the business date with the creation time converted to local time, e.g. "dd.MM.yyyy
        // · HH:mm".
        rows.Add(new(Strings.Doc_Date,
            d.BusinessDate.ToString("dd.MM.yyyy", Money.Turkish) + " · "
            + d.CreatedAt.ToLocalTime().ToString("HH:mm", Money.Turkish)));
        rows.Add(new(Strings.Doc_CreatedBy, d.CreatedByName));
        // A target warehouse switches the label to the "from" warehouse, matching WarehouseLabel
        // in the editor.
        rows.Add(new(d.TargetWarehouseName is null ? Strings.Doc_Warehouse : Strings.Doc_FromWarehouse,
            d.WarehouseName ?? "—"));
        if (d.TargetWarehouseName is not null)
            rows.Add(new(Strings.Doc_ToWarehouse, d.TargetWarehouseName));
        if (d.SupplierName is not null)
            rows.Add(new(Strings.Doc_Supplier, d.SupplierName));
        if (d.InvoiceNo is not null)
            rows.Add(new(Strings.Doc_InvoiceNo, d.InvoiceNo
                + (d.InvoiceDate is { } id ? " · " + id.ToString("dd.MM.yyyy", Money.Turkish) : string.Empty)));
        if (d.WasteReason is { } wr)
            rows.Add(new(Strings.Doc_WasteReason, StockTexts.Of(wr)));
        if (d.CounterpartyBranchCode is not null)
            rows.Add(new(Strings.Doc_Branch,
                d.CounterpartyBranchCode + (d.ExternalReference is null ? string.Empty : " · " + d.ExternalReference)));
        if (d.ApprovedByName is not null)
            rows.Add(new(Strings.Doc_ApprovedBy, d.ApprovedByName));
        if (d.Note is not null) rows.Add(new(Strings.Doc_Note, d.Note));
        // The label depends on ReversalOfId: null means this document was reversed by another one,
        // and a value means this document is the reversal of another.
        if (d.ReverseReason is not null)
            rows.Add(new(d.ReversalOfId is null ? Strings.Doc_ReversedBecause : Strings.Doc_ReversalOf,
                d.ReverseReason, IsWarning: true));
        // The money totals row appears only when gross is non-zero. The cost row is always shown.
        if (d.GrossTotal != 0m)
            rows.Add(new(Strings.Doc_Gross, string.Format(Strings.Doc_TotalsVat,
                Money.Format(d.NetTotal, "TRY"), Money.Format(d.VatTotal, "TRY"), Money.Format(d.GrossTotal, "TRY"))));
        rows.Add(new(Strings.Doc_Cost, Money.Format(d.CostTotal, "TRY")));
        DetailRows = rows;
        DetailLines = d.Lines.Select(l => new DocLineRow(l)).ToList();
        Mode = DocumentsMode.Detail;
        OnPropertyChanged(nameof(CanReverse));
    }

    [RelayCommand]
    private async Task BackAsync()
    {
        // Clears the detail and reloads the current page so that a status change from a reversal
        // shows in the list.
        Mode = DocumentsMode.List;
        Detail = null;
        await C.Run(LoadPageAsync);
    }

    [RelayCommand]
    private async Task ReverseAsync()
    {
        var d = Detail;
        // Checks CanReverse again because the command can run against a detail that is no longer
        // reversible.
        if (d is null || !CanReverse) return;
        var reason = await Ctx.Dialogs.AskReasonAsync(
            string.Format(Strings.Doc_ReverseTitle, d.Code),
            [Strings.Doc_ReasonWrongQty, Strings.Doc_ReasonWrongItem,
             Strings.Doc_ReasonWrongPrice, Strings.Doc_ReasonDuplicate],
            required: true);
        // The trimmed reason needs at least 3 characters. A null reason means the dialog was
        // cancelled, so it returns silently; "ab" or blank input shows an error instead.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3)
        {
            if (reason is not null) Error(Strings.Doc_ReasonRequired);
            return;
        }
        // A fresh key per reversal attempt. Retries inside IdempotentRetry reuse it, but invoking
        // the command again starts with a new key.
        var token = IdempotencyToken.New();
        var request = new ReverseDocumentRequest { Reason = reason.Trim() };
        StockDocumentDto? reversal = null;
        var ok = await C.Run(async ct =>
        {
            // Runs under a StockManage approval. The PIN it gathers is passed to the API call, and
            // only a completed approval yields the reversal document.
            var approval = await Ctx.Approvals.RunAsync(Permission.StockManage,
                string.Format(Strings.Doc_ReverseTitle, d.Code),
                pin => IdempotentRetry.RunAsync(token,
                    t => Ctx.Api.ReverseStockDocumentAsync(d.Id, request, pin, t, ct), null, ct), true);
            if (approval.Completed) reversal = approval.Value;
        });
        // On failure or an uncompleted approval the view stays on the original detail.
        if (!ok || reversal is null) return;
        // Ters kayıt listeyi değiştirdi; kataloğun önbelleği de kapsamdaki stoktur.
        await Catalog.EnsureAsync(CancellationToken.None, force: true);
        ShowDetail(reversal);
        Info(string.Format(Strings.Doc_Reversed, d.Code, reversal.Code));
    }

    // — yeni belge —
    [RelayCommand]
    private void New(Choice<StockDocumentType> type)
    {
        if (!Access.CanPostDocuments)
        {
            Error(Strings.Stk_ReadOnly);
            return;
        }
        // A null argument falls back to the first selectable type.
        NewType = type ?? NewTypes[0];
        // Prefers the main-kind warehouse, then the one marked default. Either may be missing,
        // which leaves Warehouse null for Validate to reject.
        Warehouse = Catalog.Warehouses.FirstOrDefault(w => w.Kind == WarehouseKind.Main)
                    ?? Catalog.Warehouses.FirstOrDefault(w => w.IsDefault);
        // Picks the first other warehouse. With a single warehouse it is null, so a transfer fails
        // validation.
        TargetWarehouse = Catalog.Warehouses.FirstOrDefault(w => w.Id != Warehouse?.Id);
        SupplierName = InvoiceNo = BranchCode = ExternalReference = Note = null;
        Supplier = null;
        InvoiceDate = DateTime.Today;
        WasteReason = WasteReasons[0];
        Lines.Clear();
        // Starts the editor with one empty line ready for input.
        Lines.Add(NewLine());
        // A new key per new document, kept across failed posts until one is confirmed.
        _postToken = IdempotencyToken.New();
        Mode = DocumentsMode.New;
        RaiseTotals();
    }

    // Satırın tür davranışı her zaman belgenin türüne bağlı kalsın diye canlı okunur;
    // tür değişince fiyat/KDV alanları da TÜM satırlara (yeni eklenenlere de) uygulanır.
    private DocLineEdit NewLine() => new(RaiseTotals, () => Type);

    /// <summary>
    /// Each line receives this as its callback, so edits inside a line refresh the section's
    /// totals.
    /// </summary>
    private void RaiseTotals()
    {
        OnPropertyChanged(nameof(Totals));
        OnPropertyChanged(nameof(TotalsText));
    }

    [RelayCommand]
    private void AddLine()
    {
        Lines.Add(NewLine());
        RaiseTotals();
    }

    [RelayCommand]
    private void RemoveLine(DocLineEdit? line)
    {
        if (line is null) return;
        Lines.Remove(line);
        RaiseTotals();
    }

    [RelayCommand]
    private void AddByCode()
    {
        // If no item is found, QuickAdd keeps its text so the user can correct the code.
        var item = Catalog.Find(QuickAdd);
        if (item is null)
        {
            Error(string.Format(Strings.Doc_ItemNotFound, QuickAdd));
            return;
        }
        QuickAdd = string.Empty;
        // Aynı kalem tekrar okutulunca yeni satır değil, var olan satırın miktarı artırılır —
        // barkod aynı anda başka bir satırı doldurmaz, uyarı da üretmez.
        var existing = Lines.FirstOrDefault(l => l.Item?.Id == item.Id);
        if (existing is not null)
        {
            // Formatted with Turkish culture and up to four decimals, so 2.5 becomes "3,5". A null
            // QuantityValue counts as 0 and becomes "1".
            existing.Quantity = ((existing.QuantityValue ?? 0m) + 1m).ToString("0.####", Money.Turkish);
            return;
        }
        // Reuses the first empty line before creating a new one.
        var empty = Lines.FirstOrDefault(l => l.Item is null) ?? NewLine();
        empty.Item = item;
        empty.Quantity = "1";
        // Prefills the price from the last purchase cost scaled by the line unit's factor to
        // stock, or 1 with no unit. For example, cost 10 with factor 12 gives "120".
        if (ShowPrice && item.LastPurchaseCost > 0)
            empty.UnitPrice = (item.LastPurchaseCost * (empty.Unit?.FactorToStock ?? 1m))
                .ToString("0.##", Money.Turkish);
        // Only a newly created line needs adding; a reused empty line is already in the list.
        if (!Lines.Contains(empty)) Lines.Add(empty);
        RaiseTotals();
    }

    [RelayCommand]
    private void CancelNew() => Mode = DocumentsMode.List;

    /// <summary>
    /// Returns the first problem message in check order, or null when the document can be posted.
    /// </summary>
    internal string? Validate()
    {
        if (Warehouse is null) return Strings.Doc_WarehouseRequired;
        // Warehouse is known to be non-null here because of the check above.
        if (ShowTarget && (TargetWarehouse is null || TargetWarehouse.Id == Warehouse!.Id))
            return Strings.Doc_SameWarehouse;
        // The trimmed code must be 2–20 letters, digits or hyphens and must not start with a
        // hyphen. "IST-01" passes; "A" and "-AB" fail.
        if (ShowBranch && !System.Text.RegularExpressions.Regex.IsMatch(
                BranchCode?.Trim() ?? string.Empty, "^[A-Za-z0-9][A-Za-z0-9-]{1,19}$"))
            return Strings.Doc_BranchCodeInvalid;
        if (Lines.Count == 0 || Lines.All(l => l.Item is null)) return Strings.Doc_LinesRequired;
        foreach (var line in Lines.Where(l => l.Item is not null))
        {
            // "is not > 0m" rejects null as well as zero and negatives. For price, zero is
            // accepted but null or negative is not, and VAT must be 0–100 inclusive.
            if (line.QuantityValue is not > 0m)
                return string.Format(Strings.Doc_QuantityInvalid, line.Item!.Name);
            if (DocumentMath.RequiresPrice(Type) && line.UnitPriceValue is not >= 0m)
                return string.Format(Strings.Doc_PriceRequired, line.Item!.Name);
            if (ShowVat && line.VatValue is not (>= 0m and <= 100m))
                return string.Format(Strings.Doc_VatInvalid, line.Item!.Name);
        }
        return null;
    }

    [RelayCommand]
    private async Task PostAsync()
    {
        if (!Access.CanPostDocuments)
        {
            Error(Strings.Stk_ReadOnly);
            return;
        }
        var problem = Validate();
        if (problem is not null)
        {
            Error(problem);
            return;
        }
        // The current price and VAT flags go to each line so its request matches the document
        // type.
        var lines = Lines.Where(l => l.Item is not null).Select(l => l.ToRequest(ShowPrice, ShowVat)).ToList();
        var wh = Warehouse!.Id;
        // Reuses the key from New, so a retried post sends the same key.
        var token = _postToken ??= IdempotencyToken.New();
        // Chooses the endpoint per type. The default arm serves the branch transfers, with
        // outbound true only for BranchTransferOut. For purchases and returns, a free-text
        // supplier name is sent only when no supplier is selected.
        Func<IdempotencyToken, CancellationToken, Task<StockDocumentDto>> send = Type switch
        {
            StockDocumentType.Purchase => (t, ct) => Ctx.Api.CreatePurchaseAsync(new PurchaseRequest
            {
                WarehouseId = wh, SupplierId = Supplier?.Id,
                SupplierName = Supplier is null ? Blank(SupplierName) : null,
                InvoiceNo = Blank(InvoiceNo),
                InvoiceDate = InvoiceDate is { } id ? DateOnly.FromDateTime(id) : null,
                Note = Blank(Note), Lines = lines,
            }, t, ct),
            StockDocumentType.Opening => (t, ct) => Ctx.Api.CreateOpeningAsync(new OpeningStockRequest
            { WarehouseId = wh, Note = Blank(Note), Lines = lines }, t, ct),
            StockDocumentType.Transfer => (t, ct) => Ctx.Api.CreateTransferAsync(new TransferRequest
            { FromWarehouseId = wh, ToWarehouseId = TargetWarehouse!.Id, Note = Blank(Note), Lines = lines }, t, ct),
            StockDocumentType.Waste => (t, ct) => Ctx.Api.CreateWasteAsync(new WasteRequest
            { WarehouseId = wh, Reason = WasteReason?.Value ?? Galvotec.Pos.Contracts.Inventory.WasteReason.Other,
              Note = Blank(Note), Lines = lines }, t, ct),
            StockDocumentType.SupplierReturn => (t, ct) => Ctx.Api.CreateSupplierReturnAsync(new SupplierReturnRequest
            {
                WarehouseId = wh, SupplierId = Supplier?.Id,
                SupplierName = Supplier is null ? Blank(SupplierName) : null,
                InvoiceNo = Blank(InvoiceNo), Note = Blank(Note), Lines = lines,
            }, t, ct),
            _ => (t, ct) => Ctx.Api.CreateBranchTransferAsync(new BranchTransferRequest
            {
                WarehouseId = wh, BranchCode = BranchCode!.Trim().ToUpperInvariant(),
                ExternalReference = Blank(ExternalReference), Note = Blank(Note), Lines = lines,
            }, outbound: Type == StockDocumentType.BranchTransferOut, t, ct),
        };
        StockDocumentDto? doc = null;
        // The retry helper resends through send with the same token and the command's cancellation
        // token.
        var ok = await C.Run(async ct => doc = await IdempotentRetry.RunAsync(token,
            t => send(t, ct), null, ct));
        if (!ok || doc is null) return;
        // Cleared only after success. A later post from the same editor would then get a fresh key
        // through the null-coalescing assignment.
        _postToken = null;
        // Deponun kendi fiyatı veya (kayıt sırasında oluşturulmuş olabilecek) yeni kalemler varsa
        // katalog bu belgenin ardından eskimiş olur; bir sonraki seçim eski önbellekle yapılmasın.
        await Catalog.EnsureAsync(CancellationToken.None, force: true);
        ShowDetail(doc);
        // When the token reports a replay, a different message is shown.
        Info(token.Replayed ? string.Format(Strings.Doc_PostedOnce, doc.Code)
            : string.Format(Strings.Doc_Posted, doc.Code));
    }

    /// <summary>
    /// Maps whitespace-only text to null and trims anything else, e.g. "  A12 " becomes "A12" and "
    /// " becomes null.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
