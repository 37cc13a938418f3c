using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Purchasing;

namespace Galvotec.Pos.Desktop.ViewModels.Stock;

/// <summary>
/// Satın Alma Asistanı sayfası: tedarikçiye göre gruplanmış alım önerileri (seçilen satırdan
/// taslak), taslakların yönetimi (gönder, teslim al, geri al, alıma işle, vazgeç, fiş yazdır) ve
/// öneri ayarları. Stok modülü ve stok görüntüleme yetkisiyle açılır.
/// </summary>
public sealed partial class PurchaseAssistantViewModel : PageViewModel
{
    private readonly ILicenseState _license;
    private readonly IOrderSlipUiServices _slips;

    public PurchaseAssistantViewModel(PageContext ctx, ILicenseState license, IOrderSlipUiServices slips) : base(ctx)
    {
        _license = license;
        _slips = slips;
        Panel = new PurchaseAssistantItemPanelViewModel(ctx.Api, ctx.Errors, ctx.Session);
    }

    public override string Title => PurchaseAssistantTexts.Title;

    /// <summary>The selected suggestion's analysis (the stock card's purchasing panel).</summary>
    public PurchaseAssistantItemPanelViewModel Panel { get; }

    public bool IsLicensed => _license.HasModule(LicensedModule.Inventory);
    public bool CanView => Ctx.Session.Has(Permission.StockView) || CanManage;
    public bool CanManage => Ctx.Session.Has(Permission.StockManage);

    /// <summary>Why the page shows nothing: no stock module, or no right to see stock.</summary>
    public string? LockedText => !IsLicensed ? PurchaseAssistantTexts.LockedExplain
        : !CanView ? PurchaseAssistantTexts.NoPermission : null;

    /// <summary>A restricted licence keeps suggestions and drafts but not the settings.</summary>
    public string? SettingsLockedText => _license.IsRestricted ? PurchaseAssistantTexts.RestrictedSettings : null;

    [ObservableProperty] private PurchaseAssistantTab _tab;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageIsError;

    // ---------- suggestions ----------

    public static IReadOnlyList<int?> HorizonChoices { get; } = [null, 7, 14, 30];

    [ObservableProperty] private IReadOnlyList<SupplierDto> _suppliers = [];
    [ObservableProperty] private IReadOnlyList<WarehouseDto> _warehouses = [];
    /// <summary>Null lists every supplier (<see cref="PurchaseAssistantTexts.AllSuppliers"/>).</summary>
    [ObservableProperty] private SupplierDto? _supplierFilter;
    /// <summary>Null lists every warehouse (<see cref="PurchaseAssistantTexts.AllWarehouses"/>).</summary>
    [ObservableProperty] private WarehouseDto? _warehouseFilter;
    /// <summary>Null follows each item's purchase rhythm (<see cref="PurchaseAssistantTexts.ByRhythm"/>).</summary>
    [ObservableProperty] private int? _horizonDays;
    [ObservableProperty] private bool _includeAll;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AllRows))]
    private IReadOnlyList<SupplierGroup> _groups = [];
    [ObservableProperty] private SuggestionRow? _selectedRow;
    [ObservableProperty] private string _selectionText = string.Empty;
    [ObservableProperty] private string _asOfText = string.Empty;

    public IReadOnlyList<SuggestionRow> AllRows => Groups.SelectMany(g => g.Rows).ToList();

    public override async Task OnNavigatedToAsync()
    {
        if (LockedText is not null) return;
        await RunAsync(async ct =>
        {
            Suppliers = await Ctx.Api.GetSuppliersAsync(null, false, ct);
            Warehouses = await Ctx.Api.GetWarehousesAsync(false, ct);
        });
        await LoadSuggestionsAsync();
        await LoadDraftsAsync();
        await LoadSettingsAsync();
    }

    [RelayCommand]
    private Task LoadSuggestionsAsync() => RunAsync(async ct =>
    {
        var list = await Ctx.Api.GetPurchaseSuggestionsAsync(SupplierFilter?.Id, WarehouseFilter?.Id, HorizonDays, IncludeAll, ct);
        Groups = list.Suppliers.Select(g => new SupplierGroup(g, UpdateSelection)).ToList();
        AsOfText = $"{PurchaseAssistantTexts.Date(list.AsOf)} · {PurchaseAssistantTexts.Horizon(list.HorizonDays)}";
        UpdateSelection();
    });

    partial void OnSupplierFilterChanged(SupplierDto? value) => _ = LoadSuggestionsAsync();
    partial void OnWarehouseFilterChanged(WarehouseDto? value) => _ = LoadSuggestionsAsync();
    partial void OnHorizonDaysChanged(int? value) => _ = LoadSuggestionsAsync();
    partial void OnIncludeAllChanged(bool value) => _ = LoadSuggestionsAsync();

    partial void OnSelectedRowChanged(SuggestionRow? value)
    {
        if (value is null) Panel.Clear();
        else _ = Panel.ShowAsync(value.Dto.StockItemId);
    }

    private void UpdateSelection()
    {
        var selected = AllRows.Where(r => r.IsSelected).ToList();
        SelectionText = $"{selected.Count} kalem · {Money.Format(selected.Sum(r => r.LineTotal))}";
    }

    /// <summary>One draft per supplier from the selected rows; the drafts tab then shows the first.</summary>
    [RelayCommand]
    private async Task CreateDraftsAsync()
    {
        var rows = AllRows.Where(r => r.IsSelected).ToList();
        if (rows.Count == 0) { Say(PurchaseAssistantTexts.NothingSelected, true); return; }
        if (rows.FirstOrDefault(r => !r.IsValid) is { } bad) { Say($"{bad.Name}: {bad.Error}", true); return; }
        var request = new CreatePurchaseDraftsRequest
        {
            WarehouseId = WarehouseFilter?.Id,
            Lines = rows.Select(r => r.ToRequest()).ToList(),
        };
        IReadOnlyList<PurchaseDraftDto> created = [];
        if (!await RunAsync(async ct => created = await SendOnceAsync(IdempotencyToken.New(),
                token => Ctx.Api.CreatePurchaseDraftsAsync(request, token, ct)))) return;
        Say($"{created.Count} taslak oluşturuldu.", false);
        await LoadDraftsAsync();
        Tab = PurchaseAssistantTab.Drafts;
        SelectedDraft = Drafts.FirstOrDefault(d => created.Any(c => c.Id == d.Dto.Id));
    }

    // ---------- drafts ----------

    [ObservableProperty] private IReadOnlyList<DraftRow> _drafts = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MarkSentCommand), nameof(ReceiveCommand), nameof(RevertCommand),
        nameof(PostCommand), nameof(CancelDraftCommand), nameof(SaveDraftCommand), nameof(PrintSlipCommand))]
    private PurchaseDraftDto? _draft;

    [ObservableProperty] private DraftRow? _selectedDraft;
    [ObservableProperty] private IReadOnlyList<DraftLineRow> _draftLines = [];
    [ObservableProperty] private string _draftTotalText = string.Empty;
    /// <summary>The supplier's invoice number written on the purchase when the draft is posted.</summary>
    [ObservableProperty] private string? _invoiceNo;

    [RelayCommand]
    private Task LoadDraftsAsync() => RunAsync(async ct =>
    {
        var keep = SelectedDraft?.Dto.Id;
        Drafts = (await Ctx.Api.GetPurchaseDraftsAsync(null, ct)).Select(d => new DraftRow(d)).ToList();
        if (keep is { } id) SelectedDraft = Drafts.FirstOrDefault(d => d.Dto.Id == id);
    });

    partial void OnSelectedDraftChanged(DraftRow? value)
    {
        if (value is null) { ShowDraft(null); return; }
        _ = RunAsync(async ct => ShowDraft(await Ctx.Api.GetPurchaseDraftAsync(value.Dto.Id, ct)));
    }

    private void ShowDraft(PurchaseDraftDto? draft)
    {
        Draft = draft;
        DraftLines = draft?.Lines.Select(l => new DraftLineRow(l, UpdateDraftTotal)).ToList() ?? [];
        UpdateDraftTotal();
    }

    private void UpdateDraftTotal()
        => DraftTotalText = Money.Format(DraftLines.Where(l => !l.Remove).Sum(l => l.LineTotal));

    private bool CanEditDraft => CanManage && Draft is { CanEdit: true };
    private bool CanSend => CanManage && Draft is { Status: PurchaseDraftStatus.Open };
    private bool CanReceive => CanManage && Draft is { Status: PurchaseDraftStatus.Sent };
    private bool CanRevert => CanManage && Draft is { Status: PurchaseDraftStatus.Sent or PurchaseDraftStatus.Received };
    private bool CanCancel => CanManage && Draft is { IsActive: true };
    private bool HasDraft => Draft is not null;

    /// <summary>Saves the edited lines; lines marked for removal leave the draft.</summary>
    [RelayCommand(CanExecute = nameof(CanEditDraft))]
    private async Task SaveDraftAsync()
    {
        var draft = Draft!;
        if (DraftLines.FirstOrDefault(l => l.Error is not null) is { } bad) { Say($"{bad.Name}: {bad.Error}", true); return; }
        var request = new UpdatePurchaseDraftRequest
        {
            WarehouseId = draft.WarehouseId,
            SupplierId = draft.SupplierId,
            SupplierName = draft.SupplierName,
            Note = draft.Note,
            ExpectedDate = draft.ExpectedDate,
            Lines = DraftLines.Where(l => !l.Remove).Select(l => l.ToRequest()).ToList(),
        };
        await ChangeDraftAsync(ct => Ctx.Api.UpdatePurchaseDraftAsync(draft.Id, request, ct));
    }

    [RelayCommand(CanExecute = nameof(CanSend))]
    private Task MarkSentAsync() => ChangeDraftAsync(ct => Ctx.Api.SendPurchaseDraftAsync(Draft!.Id, ct));

    [RelayCommand(CanExecute = nameof(CanReceive))]
    private Task ReceiveAsync() => ChangeDraftAsync(ct => Ctx.Api.ReceivePurchaseDraftAsync(Draft!.Id, ct));

    [RelayCommand(CanExecute = nameof(CanRevert))]
    private Task RevertAsync() => ChangeDraftAsync(ct => Ctx.Api.RevertPurchaseDraftAsync(Draft!.Id, ct));

    /// <summary>Posts the draft as a purchase (goods in) under one key, so a retry posts it once.</summary>
    [RelayCommand(CanExecute = nameof(CanEditDraft))]
    private Task PostAsync()
    {
        var id = Draft!.Id;
        var request = new PostPurchaseDraftRequest { InvoiceNo = string.IsNullOrWhiteSpace(InvoiceNo) ? null : InvoiceNo.Trim() };
        var token = IdempotencyToken.New();
        return ChangeDraftAsync(ct => SendOnceAsync(token, t => Ctx.Api.PostPurchaseDraftAsync(id, request, t, ct)));
    }

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private async Task CancelDraftAsync()
    {
        var id = Draft!.Id;
        var reason = await Ctx.Dialogs.AskReasonAsync(PurchaseAssistantTexts.Status(PurchaseDraftStatus.Cancelled), [], required: false);
        if (reason is null) return;
        await ChangeDraftAsync(ct => Ctx.Api.CancelPurchaseDraftAsync(id, new CancelPurchaseDraftRequest { Reason = reason }, ct));
    }

    /// <summary>Prints the draft as the supplier's order slip (PDF in the slips' temp folder).</summary>
    [RelayCommand(CanExecute = nameof(HasDraft))]
    private Task PrintSlipAsync() => RunAsync(async ct =>
    {
        var draft = Draft!;
        var path = _slips.TempPath($"{(string.IsNullOrEmpty(draft.SlipNo) ? draft.Code : draft.SlipNo)}.pdf");
        await _slips.WriteFileAsync(path, _slips.CreatePdf(draft, null), ct);
        _slips.Print(path);
    });

    private async Task ChangeDraftAsync(Func<CancellationToken, Task<PurchaseDraftDto>> change)
    {
        PurchaseDraftDto? result = null;
        if (!await RunAsync(async ct => result = await change(ct))) return;
        ShowDraft(result);
        Say($"{result!.Code}: {PurchaseAssistantTexts.Status(result.Status)}", false);
        await LoadDraftsAsync();
        await LoadSuggestionsAsync();
    }

    // ---------- settings ----------

    [ObservableProperty] private string _leadTimeText = string.Empty;
    [ObservableProperty] private string _coverageText = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SafetyText))] private string _serviceLevelText = string.Empty;
    [ObservableProperty] private bool _includeWaste;
    [ObservableProperty] private IReadOnlyList<SupplierLeadTimeRow> _leadTimes = [];

    /// <summary>The safety factor the service level gives, e.g. 95 gives z = 1,65.</summary>
    public string SafetyText => Money.TryParse(ServiceLevelText, out var level)
        ? "z = " + PurchaseAssistantTexts.Z(level).ToString("0.00", Money.Turkish) : "—";

    [RelayCommand]
    private Task LoadSettingsAsync() => RunAsync(async ct =>
    {
        var s = await Ctx.Api.GetPurchaseAssistantSettingsAsync(ct);
        LeadTimeText = s.DefaultLeadTimeDays.ToString(Money.Turkish);
        CoverageText = s.DefaultCoverageDays.ToString(Money.Turkish);
        ServiceLevelText = s.ServiceLevelPercent.ToString("0.#", Money.Turkish);
        IncludeWaste = s.IncludeWasteInDemand;
        LeadTimes = Suppliers.Select(x => new SupplierLeadTimeRow(x,
            s.SupplierLeadTimes.FirstOrDefault(l => l.SupplierId == x.Id)?.LeadTimeDays)).ToList();
    });

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        if (SettingsLockedText is { } locked) { Say(locked, true); return; }
        if (!int.TryParse(LeadTimeText, out var lead) || !int.TryParse(CoverageText, out var cover)
            || !Money.TryParse(ServiceLevelText, out var level))
        {
            Say("Ayarlar sayı olmalı.", true);
            return;
        }
        var request = new PurchaseAssistantSettingsRequest
        {
            DefaultLeadTimeDays = lead,
            DefaultCoverageDays = cover,
            ServiceLevelPercent = level,
            IncludeWasteInDemand = IncludeWaste,
            SupplierLeadTimes = LeadTimes.Where(r => r.LeadTimeDays is not null)
                .Select(r => new SupplierLeadTimeRequest { SupplierId = r.Supplier.Id, LeadTimeDays = r.LeadTimeDays!.Value }).ToList(),
        };
        if (await RunAsync(ct => Ctx.Api.SavePurchaseAssistantSettingsAsync(request, ct)))
        {
            Say("Ayarlar kaydedildi.", false);
            await LoadSuggestionsAsync();
        }
    }

    private void Say(string text, bool error)
    {
        Message = text;
        MessageIsError = error;
    }
}
