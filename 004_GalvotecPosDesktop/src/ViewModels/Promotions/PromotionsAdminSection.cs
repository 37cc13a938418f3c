/*
 * Drives the promotions admin section: it lists promotions, opens a create/edit wizard, edits the
 * promotion-selection settings, and generates and exports coupons for the selected promotion.
 * LoadAsync fills the list first. If the licence rejects the module, it locks the body and stops
 * there. Only users who may manage campaigns also get templates, settings, categories and
 * products, which feed each new wizard. Changing the selection clears the coupon list and reloads
 * it. Server calls go through the Run delegate that the base class receives, and that delegate is
 * also shared with the report view model.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Desktop.ViewModels.Admin;

namespace Galvotec.Pos.Desktop.ViewModels.Promotions;

/// <summary>
/// "Kampanyalar" — kampanya listesi, sihirbaz, ayarlar, kupon üretimi ve kuponların CSV dökümü.
/// </summary>
public sealed partial class PromotionsAdminSection : AdminSection
{
    /// <summary>
    /// Filled only by LoadAsync when CanManage holds, so a wizard opened before that, or without
    /// the permission, gets empty category and product lists.
    /// </summary>
    private IReadOnlyList<CategoryDto> _categories = [];
    private IReadOnlyList<ProductDto> _products = [];

    public PromotionsAdminSection(
        PageContext ctx,
        Func<Func<CancellationToken, Task>, Task<bool>> run) : base("Kampanyalar", "\uE8EC", ctx, run)
    {
        Report = new PromotionReportViewModel(ctx, run);
    }

    public PromotionReportViewModel Report { get; }

    public bool CanManage => Ctx.Session.Has(Permission.ManageCampaigns);

    public ObservableCollection<PromotionSummaryDto> Promotions { get; } = [];
    public ObservableCollection<PromotionTemplateDto> Templates { get; } = [];
    public ObservableCollection<CouponDto> Coupons { get; } = [];

    [ObservableProperty] private PromotionSummaryDto? _selected;

    /// <summary>Açık olduğunda gövde yerini sihirbaza bırakır.</summary>
    [ObservableProperty] private PromotionWizardViewModel? _wizard;
    public bool IsWizardOpen => Wizard is not null;

    [ObservableProperty] private bool _includeArchived;

    // Ayarlar
    public IReadOnlyList<Choice<PromotionSelectionMode>> Modes { get; } =
    [
        new(PromotionSelectionMode.BestForCustomer, "Müşteri lehine en iyi kombinasyon"),
        new(PromotionSelectionMode.PriorityOrder, "Öncelik sırası")
    ];

    [ObservableProperty] private Choice<PromotionSelectionMode>? _mode;
    [ObservableProperty] private bool _oneProductPromotionPerLine = true;
    [ObservableProperty] private int _maxBasketPromotions = 1;

    // Kupon üretimi
    public bool SelectedIsCoupon => Selected?.Template == PromotionTemplate.Coupon || (Selected is not null && Coupons.Count > 0);
    [ObservableProperty] private int _couponCount = 10;
    [ObservableProperty] private string? _couponPrefix;
    [ObservableProperty] private bool _couponSingleUse = true;
    [ObservableProperty] private string? _couponManualCode;
    [ObservableProperty] private DateTime? _couponValidTo;

    [ObservableProperty] private bool _isLocked;
    /// <summary>
    /// If License is null, the comparison with false is not true, so only IsLocked can lock the
    /// menu.
    /// </summary>
    public override bool MenuLocked => IsLocked || License?.HasModule(LicensedModule.Promotions) == false;

    [ObservableProperty] private PromotionsAdminTab _tab;

    protected override async Task LoadAsync(CancellationToken ct)
    {
        // Modül lisansta yoksa gövde kilitlenir.
        try
        {
            await LoadListAsync(ct);
            IsLocked = false;
        }
        catch (Services.Api.ApiException e) when (e.Code == "license_module_disabled")
        {
            IsLocked = true;
            Message = "Kampanyalar modülü lisansta yok. Yönetim → Modüller'den yıllık ek modül olarak ekleyebilirsiniz.";
            return;
        }

        // Without the permission the section stays read-only, so templates, settings and catalog
        // data are never fetched.
        if (!CanManage)
            return;

        Templates.Clear();
        foreach (var t in await Ctx.Api.GetPromotionTemplatesAsync(ct))
            Templates.Add(t);

        var settings = await Ctx.Api.GetPromotionSettingsAsync(ct);
        // If the stored mode is not one of the two offered choices, the first choice
        // (BestForCustomer) is shown instead.
        Mode = Modes.FirstOrDefault(m => m.Value == settings.Mode) ?? Modes[0];
        OneProductPromotionPerLine = settings.OneProductPromotionPerLine;
        MaxBasketPromotions = settings.MaxBasketPromotions;

        _categories = await Ctx.Api.GetCategoriesAsync(ct);
        _products = await Ctx.Api.GetProductsAsync(ct);
    }

    private async Task LoadListAsync(CancellationToken ct)
    {
        // Clearing the collection drops the old row object, so the id is kept and matched in the
        // new list. If that promotion is gone, for example archived while IncludeArchived is off,
        // Selected becomes null. Setting Selected again fires OnSelectedChanged, which reloads
        // coupons.
        var keep = Selected?.Id;
        var list = await Ctx.Api.GetPromotionsAsync(IncludeArchived, ct);

        Promotions.Clear();
        foreach (var p in list)
            Promotions.Add(p);

        Selected = keep is { } id ? Promotions.FirstOrDefault(p => p.Id == id) : null;
    }

    private async Task LoadCouponsAsync(Guid promotionId, CancellationToken ct)
    {
        var coupons = await Ctx.Api.GetCouponsAsync(promotionId, ct);
        Coupons.Clear();
        foreach (var c in coupons)
            Coupons.Add(c);
        OnPropertyChanged(nameof(SelectedIsCoupon));
    }

    [RelayCommand]
    private Task RefreshAsync() => Run(async ct =>
    {
        await LoadListAsync(ct);
        await Report.LoadAsync(ct);
    });

    /// <summary>Sihirbazı açar; şablon verildiyse doğrudan ikinci adıma geçer.</summary>
    [RelayCommand]
    private void NewFromTemplate(PromotionTemplateDto? template)
    {
        // With a template, StepIndex 1 skips the template-choice step.
        var wz = OpenWizard();
        if (template is null) return;
        wz.SelectedTemplate = template;
        wz.StepIndex = 1;
    }

    [RelayCommand]
    private Task EditAsync() => Run(async ct =>
    {
        if (Selected is null) return;
        var promo = await Ctx.Api.GetPromotionAsync(Selected.Id, ct);
        OpenWizard(promo);
    });

    private PromotionWizardViewModel OpenWizard(PromotionDto? existing = null)
    {
        // Templates and Promotions are passed as ToList copies, so later reloads of those
        // collections do not change what the open wizard sees.
        var wz = new PromotionWizardViewModel(Ctx, Templates.ToList(), _categories, _products, existing, Promotions.ToList());

        // After a save, the wizard closes first, then the list reloads and the saved promotion is
        // selected by id. This Run is not awaited.
        wz.Saved += saved =>
        {
            Wizard = null;
            Saved();
            Run(async ct =>
            {
                await LoadListAsync(ct);
                Selected = Promotions.FirstOrDefault(p => p.Id == saved.Id);
            });
        };

        wz.Cancelled += () => Wizard = null;
        Wizard = wz;
        return wz;
    }

    [RelayCommand]
    private Task ToggleActiveAsync(PromotionSummaryDto? row) => Run(async ct =>
    {
        // A row passed from a list item wins; otherwise the current selection is used.
        row ??= Selected;
        if (row is null) return;
        // The new state is the inverse of IsActive as last loaded, so a stale row sends whatever
        // is opposite to its cached value.
        await Ctx.Api.SetPromotionActiveAsync(row.Id, !row.IsActive, ct);
        await LoadListAsync(ct);
        Saved();
    });

    /// <summary>"Kopyala" — seçili kampanyanın kopyasını oluşturur ve onu seçer.</summary>
    [RelayCommand]
    private Task CopyAsync() => Run(async ct =>
    {
        if (Selected is null) return;
        var copy = await Ctx.Api.CopyPromotionAsync(Selected.Id, ct);
        await LoadListAsync(ct);
        Selected = Promotions.FirstOrDefault(p => p.Id == copy.Id);
    });

    [RelayCommand]
    private async Task ArchiveAsync()
    {
        // The selection is captured before the dialog awaits, so changing the selection while the
        // dialog is open does not change which promotion gets archived.
        var row = Selected;
        if (row is null) return;
        if (!await Ctx.Dialogs.ConfirmAsync("Kampanyayı sil",
                $"\"{row.Name}\" arşivlensin mi? Kapanmış adisyonların raporu korunur.", "Arşivle", null, true))
            return;

        await Run(async ct =>
        {
            await Ctx.Api.ArchivePromotionAsync(row.Id, ct);
            // Cleared before the reload so LoadListAsync has no id to restore.
            Selected = null;
            await LoadListAsync(ct);
        });
    }

    [RelayCommand]
    private Task SaveSettingsAsync() => Run(async ct =>
    {
        await Ctx.Api.UpdatePromotionSettingsAsync(new PromotionSettingsDto
        {
            Mode = Mode?.Value ?? PromotionSelectionMode.BestForCustomer,
            OneProductPromotionPerLine = OneProductPromotionPerLine,
            MaxBasketPromotions = Math.Clamp(MaxBasketPromotions, 0, 3)
        }, ct);
        Saved();
    });

    /// <summary>
    /// Kupon üretimi — manuel kod verildiyse onu, verilmediyse rastgele N tane.
    /// </summary>
    [RelayCommand]
    private Task GenerateCouponsAsync() => Run(async ct =>
    {
        if (Selected is null) return;

        // A manual code is trimmed and upper-cased, so " abc12 " becomes "ABC12". With no manual
        // code, Codes is null.
        List<string>? codes = string.IsNullOrWhiteSpace(CouponManualCode)
            ? null
            : [CouponManualCode.Trim().ToUpperInvariant()];

        await Ctx.Api.GenerateCouponsAsync(Selected.Id, new GenerateCouponsRequest
        {
            Codes = codes,
            Count = Math.Clamp(CouponCount, 1, 5000),
            Prefix = string.IsNullOrWhiteSpace(CouponPrefix) ? null : CouponPrefix.Trim(),
            MaxUses = CouponSingleUse ? 1 : null,
            ValidTo = CouponValidTo is { } to ? DateOnly.FromDateTime(to) : null
        }, ct);

        // Cleared so the next run does not submit the same manual code again.
        CouponManualCode = null;
        await LoadCouponsAsync(Selected.Id, ct);
        Saved();
    });

    [RelayCommand]
    private async Task ExportCouponsAsync()
    {
        var row = Selected;
        if (row is null) return;

        // The file dialog runs before Run; cancelling it returns null and nothing is fetched.
        var path = await Ctx.Dialogs.PickSaveFileAsync($"kuponlar-{row.Name}.csv", "CSV dosyası (*.csv)|*.csv");
        if (path is null) return;

        await Run(async ct =>
        {
            var bytes = await Ctx.Api.GetCouponsCsvAsync(row.Id, ct);
            // The CSV bytes are written exactly as the server returned them, replacing any
            // existing file at that path.
            await File.WriteAllBytesAsync(path, bytes, ct);
            Message = $"Kuponlar kaydedildi: {Path.GetFileName(path)}";
        });
    }

    partial void OnSelectedChanged(PromotionSummaryDto? value)
    {
        // Coupons from the previous promotion are removed at once, so until the new load finishes
        // SelectedIsCoupon depends only on the template.
        Coupons.Clear();
        OnPropertyChanged(nameof(SelectedIsCoupon));
        // Coupons are loaded only for users who can manage campaigns, so for others the coupon
        // list stays empty.
        if (value is not null && CanManage)
            Run(async ct => await LoadCouponsAsync(value.Id, ct));
    }

    partial void OnWizardChanged(PromotionWizardViewModel? value) => OnPropertyChanged(nameof(IsWizardOpen));
    /// <summary>
    /// Each toggle of the archived filter refetches the list, keeping the selection when it is
    /// still present.
    /// </summary>
    partial void OnIncludeArchivedChanged(bool value) => Run(LoadListAsync);

    partial void OnTabChanged(PromotionsAdminTab value)
    {
        // The report loads lazily, the first time the Report tab is shown while it has no rows.
        // The command is started without awaiting it.
        if (value == PromotionsAdminTab.Report && Report.Rows.Count == 0)
            _ = Report.LoadReportCommand.ExecuteAsync(null);
    }
}
