/*
 * Drives a seven-step wizard that creates a new promotion or edits an existing one. The
 * constructor builds the selectable lists: targets, gift targets, weekdays, sales channels and one
 * preview line. When editing, it also loads the existing definition. The form lives in observable
 * fields. BuildDefinition turns them into a PromotionDefinitionDto and Load does the reverse, so
 * every save, preview and validation works on the same built draft. NextAsync validates the
 * current step and then advances. Reaching the preview step runs the server preview, and the last
 * step calls SaveAsync. SaveAsync revalidates the earlier steps, then sends a create or update
 * call and raises Saved.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Promotions;

namespace Galvotec.Pos.Desktop.ViewModels.Promotions;

public sealed partial class PromotionWizardViewModel : ObservableObject
{
    /// <summary>
    /// Turkish culture used to parse and format every decimal and integer text field, and to sort
    /// names. The comma is the decimal separator, so 12.5 is shown as "12,5".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Supplies the API client (for preview and save) and the error handler used by the catch
    /// blocks.
    /// </summary>
    private readonly PageContext _ctx;
    /// <summary>
    /// Full product list, including inactive ones. It is used to resolve gift products, to expand
    /// categories into product names and to pick the default preview product.
    /// </summary>
    private readonly IReadOnlyList<ProductDto> _products;
    /// <summary>
    /// Other promotions, read only by ExclusiveNote to list what an exclusive promotion will not
    /// combine with.
    /// </summary>
    private readonly IReadOnlyList<PromotionSummaryDto> _others;

    /// <summary>
    /// Null while creating. It is set when editing, and again after each successful save, so a
    /// second save becomes an update.
    /// </summary>
    [ObservableProperty] private Guid? _editId;
    [ObservableProperty] private bool _isCentral;
    /// <summary>
    /// Index into StepTitles, 0 to 6. Editing starts at 1, and Back never goes below it.
    /// </summary>
    [ObservableProperty] private int _stepIndex;
    [ObservableProperty] private string? _stepError;
    [ObservableProperty] private bool _isBusy;

    public PromotionWizardViewModel(PageContext ctx,
        IReadOnlyList<PromotionTemplateDto> templates,
        IReadOnlyList<CategoryDto> categories, IReadOnlyList<ProductDto> products,
        PromotionDto? existing = null, IReadOnlyList<PromotionSummaryDto>? others = null)
    {
        _ctx = ctx;
        _products = products;
        // A missing list becomes empty so ExclusiveNote can enumerate it without a null check.
        _others = others ?? Array.Empty<PromotionSummaryDto>();
        Templates = templates;

        // Hedef listesi: kategoriler üstte, altında ürünler (grup olarak görünür).
        var catNames = categories.ToDictionary(c => c.Id, c => c.Name);
        // Only active categories are offered, in their configured order, and they come before all
        // products. The name lookup above is built from all categories, so a product in an
        // inactive category still gets its group name.
        foreach (var c in categories.Where(c => c.IsActive).OrderBy(c => c.SortOrder))
            Targets.Add(new SelectableTarget(c.Id, c.Name, true, null));
        // Active products are sorted by name with a Turkish, case-insensitive comparer. A product
        // whose category id is not in the lookup gets a null group.
        foreach (var p in products.Where(p => p.IsActive).OrderBy(p => p.Name, StringComparer.Create(Tr, true)))
            Targets.Add(new SelectableTarget(p.Id, p.Name, false, catNames.GetValueOrDefault(p.CategoryId)));

        // Gift targets are separate copies of the same entries, so ticking a gift candidate does
        // not tick the main target and vice versa.
        foreach (var t in Targets)
            GiftTargets.Add(new SelectableTarget(t.Id, t.Name, t.IsCategory, t.Group));

        // Days are listed Monday first, the order in which they appear in the form.
        foreach (var (day, name) in new[]
        {
            (DayOfWeek.Monday, "Pzt"), (DayOfWeek.Tuesday, "Sal"), (DayOfWeek.Wednesday, "Çar"),
            (DayOfWeek.Thursday, "Per"), (DayOfWeek.Friday, "Cum"), (DayOfWeek.Saturday, "Cmt"),
            (DayOfWeek.Sunday, "Paz")
        })
            Days.Add(new DayToggle(day, name));

        // Kanal siparişi varsayılan kapalı: kanal kendi fiyatını verir.
        Channels.Add(new ChannelToggle(OrderType.DineIn, "Masa", null) { IsSelected = true });
        Channels.Add(new ChannelToggle(OrderType.TakeAway, "Al götür", null) { IsSelected = true });
        Channels.Add(new ChannelToggle(OrderType.Delivery, "Paket (telefon)", null) { IsSelected = true });
        // This toggle is created without IsSelected, so new promotions exclude this channel. Load
        // later replaces every channel selection with the template's or the existing definition's
        // channels.
        Channels.Add(new ChannelToggle(OrderType.Channel, "Kanal siparişi",
            "Kanal kendi fiyatını verdiği için varsayılan kapalı."));

        // Önizleme satırı: ilk ürün × 2
        PreviewLines.Add(new PreviewLineEditor
            { Product = products.FirstOrDefault(p => p.IsActive), Quantity = 2 });
        // Defaults the preview to the first listed order type (table service).
        PreviewOrderType = PreviewOrderTypes[0];

        // EditId is assigned before SelectedTemplate. When the template change handler then runs,
        // IsEditing is already true, so it returns without loading the template's defaults.
        if (existing is not null)
        {
            EditId = existing.Id;
            IsCentral = existing.Source == PromotionSource.Central;
            // This may stay null if no template matches. Template-step validation does not require
            // one while editing.
            SelectedTemplate = templates.FirstOrDefault(t => t.Template == existing.Definition.Template);
            Load(existing.Definition);
            // Editing starts on the second step, because the promotion type is already fixed.
            StepIndex = 1;
        }
    }

    public IReadOnlyList<PromotionTemplateDto> Templates { get; }
    public IReadOnlyList<ProductDto> Products => _products;

    /// <summary>
    /// Raised with the server's returned promotion after a successful create or update.
    /// </summary>
    public event Action<PromotionDto>? Saved;
    public event Action? Cancelled;

    /// <summary>Var olan bir promosyon düzenleniyor.</summary>
    public bool IsEditing => EditId is not null;

    /// <summary>
    /// IsEditing is derived from EditId and has no storage of its own, so its change must be
    /// announced by hand.
    /// </summary>
    partial void OnEditIdChanged(Guid? value)
        => OnPropertyChanged(nameof(IsEditing));

    // ----- Stepper -----
    public IReadOnlyList<string> StepTitles { get; } = new[]
    {
        "Tür", "Ürün / kategori", "İndirim", "Zaman / gün / kanal",
        "Öncelik / birleşebilirlik", "Önizleme", "Kaydet"
    };

    /// <summary>
    /// StepIndex is cast straight to the enum. The enum's numeric values must therefore follow the
    /// order of StepTitles; both SaveAsync's loop and ValidateStep rely on this.
    /// </summary>
    public PromotionWizardStep Step => (PromotionWizardStep)StepIndex;

    /// <summary>
    /// For example, StepIndex 2 gives "3/7 · İndirim".
    /// </summary>
    public string StepTitle => $"{StepIndex + 1}/{StepTitles.Count} · {StepTitles[StepIndex]}";
    public bool IsFirstStep => StepIndex == 0;
    public bool IsLastStep => StepIndex == StepTitles.Count - 1;

    /// <summary>
    /// The QR menu visibility depends on channel and condition fields that raise no notification
    /// for it. It is refreshed here, on every step change.
    /// </summary>
    partial void OnStepIndexChanged(int value)
    {
        OnPropertyChanged(nameof(Step));
        OnPropertyChanged(nameof(StepTitle));
        OnPropertyChanged(nameof(IsFirstStep));
        OnPropertyChanged(nameof(IsLastStep));
        OnPropertyChanged(nameof(VisibleOnQrMenu));
        OnPropertyChanged(nameof(QrMenuVisibilityText));
    }

    // ----- Tür -----
    [ObservableProperty] private PromotionTemplateDto? _selectedTemplate;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string? _receiptLabel;
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private string _targetSearch = string.Empty;

    /// <summary>
    /// A template's defaults only fill the form for a new promotion. In edit mode the loaded values
    /// stay.
    /// </summary>
    partial void OnSelectedTemplateChanged(PromotionTemplateDto? value)
    {
        // Türe göre varsayılanlar yalnız yeni kampanyada (düzenlemede mevcutlar kalır)
        if (value is null || IsEditing)
            return;
        // Load overwrites nearly the whole form with a copy of the template's defaults, including
        // Kind, targets, channels and schedule.
        Load(value.Defaults with { Name = value.Defaults.Name });
    }

    /// <summary>
    /// FilteredTargets is computed on every read, so the list view must be told to re-read it
    /// whenever the search text changes.
    /// </summary>
    partial void OnTargetSearchChanged(string value)
        => OnPropertyChanged(nameof(FilteredTargets));

    // ----- Ürün / kategori -----
    public ObservableCollection<SelectableTarget> Targets { get; } = new();
    public ObservableCollection<SelectableTarget> GiftTargets { get; } = new();
    public ObservableCollection<BundleComponentEditor> Components { get; } = new();

    /// <summary>
    /// A blank search returns the live Targets collection. Otherwise the trimmed text is matched as
    /// a case-insensitive substring in the current culture, e.g. "kah" matches "Kahve".
    /// </summary>
    public IEnumerable<SelectableTarget> FilteredTargets
        => string.IsNullOrWhiteSpace(TargetSearch)
            ? Targets
            : Targets.Where(t => t.Name.Contains(TargetSearch.Trim(), StringComparison.CurrentCultureIgnoreCase));

    // ----- Kampanya türü -----
    [ObservableProperty] private PromotionKind _kind = PromotionKind.ItemDiscount;

    /// <summary>
    /// Validates only the current step. On the last step it saves instead of advancing. Stepping
    /// into the preview step triggers a server preview immediately. The preview and save steps
    /// themselves always pass ValidateStep.
    /// </summary>
    [RelayCommand]
    private async Task NextAsync()
    {
        StepError = ValidateStep(Step);
        if (StepError is not null)
            return;
        if (IsLastStep)
        {
            await SaveAsync();
            return;
        }

        StepIndex++;
        if (Step == PromotionWizardStep.Preview)
            await RunPreviewAsync();
    }

    [RelayCommand]
    private void Back()
    {
        StepError = null;
        // Step 0 (type choice) is unreachable while editing, because the constructor skipped it.
        var min = IsEditing ? 1 : 0;
        if (StepIndex > min)
            StepIndex--;
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();

    /// <summary>
    /// Each flag below is derived from Kind, so all of them are re-announced whenever the kind
    /// changes.
    /// </summary>
    partial void OnKindChanged(PromotionKind value)
    {
        foreach (var p in new[] { nameof(UsesTarget), nameof(UsesReward), nameof(IsBundle),
                     nameof(IsBuyXPayY), nameof(IsGift), nameof(IsNthItem), nameof(IsBasket),
                     nameof(ShowPerItemFixedPriceNote) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Bundles use per-component targets and basket discounts use order totals, so neither uses the
    /// main target list.
    /// </summary>
    public bool UsesTarget => Kind is not (PromotionKind.Bundle or PromotionKind.BasketDiscount);
    public bool UsesReward => Kind is PromotionKind.ItemDiscount or PromotionKind.Bundle
                                    or PromotionKind.NthItemDiscount;
    public bool IsBundle => Kind == PromotionKind.Bundle;
    public bool IsBuyXPayY => Kind == PromotionKind.BuyXPayY;
    public bool IsGift => Kind == PromotionKind.BuyXGetY;
    public bool IsNthItem => Kind == PromotionKind.NthItemDiscount;
    public bool IsBasket => Kind == PromotionKind.BasketDiscount;

    /// <summary>Seçili ürün/kategori özeti.</summary>
    public string SelectedTargetsText
        => AllProducts ? "Tüm ürünler"
            : string.Join(", ", Targets.Where(t => t.IsSelected).Select(t => t.Name).Take(6))
              + (Targets.Count(t => t.IsSelected) <= 6 ? ""
                 : $" +{Targets.Count(t => t.IsSelected) - 6}");
    /// <summary>
    /// When true, the summary reads "all products" and BuildDefinition ignores individual ticks.
    /// Otherwise up to six selected names are listed plus a count, e.g. nine selected gives six
    /// names and " +3". The summary refreshes only through RefreshSelection or Load.
    /// </summary>
    [ObservableProperty] private bool _allProducts;

    // ----- İndirim -----
    public IReadOnlyList<Choice<PromotionRewardKind>> RewardKinds { get; } = new[]
    {
        new Choice<PromotionRewardKind>(PromotionRewardKind.Percent, "Yüzde (%)"),
        new Choice<PromotionRewardKind>(PromotionRewardKind.Amount, "Tutar (₺)"),
        new Choice<PromotionRewardKind>(PromotionRewardKind.FixedPrice, "Sabit fiyat (₺)")
    };

    /// <summary>
    /// Basket tiers offer only percent and amount; there is no fixed-price option.
    /// </summary>
    public IReadOnlyList<Choice<PromotionRewardKind>> TierKinds { get; } = new[]
    {
        new Choice<PromotionRewardKind>(PromotionRewardKind.Percent, "Yüzde (%)"),
        new Choice<PromotionRewardKind>(PromotionRewardKind.Amount, "Tutar (₺)")
    };

    public IReadOnlyList<Choice<GiftSelection>> GiftSelections { get; } = new[]
    {
        new Choice<GiftSelection>(Galvotec.Pos.Contracts.Promotions.GiftSelection.FixedProduct, "Belirli ürün"),
        new Choice<GiftSelection>(Galvotec.Pos.Contracts.Promotions.GiftSelection.Cheapest, "Seçilenlerden en ucuzu")
    };

    [ObservableProperty] private Choice<PromotionRewardKind>? _rewardKind;
    /// <summary>
    /// Reward value and the optional limits are held as text, parsed with Dec or Int. Unparsable
    /// text becomes 0 for the reward and null for optional limits.
    /// </summary>
    [ObservableProperty] private string _rewardValue = "10";
    [ObservableProperty] private int _buyQuantity = 3;
    [ObservableProperty] private int _payQuantity = 2;
    [ObservableProperty] private int _nthItem = 2;
    [ObservableProperty] private int _giftQuantity = 1;
    [ObservableProperty] private ProductDto? _giftProduct;
    [ObservableProperty] private Choice<GiftSelection>? _giftSelection;

    /// <summary>
    /// Only the "cheapest" choice switches off fixed-gift mode. A null selection counts as fixed,
    /// matching BuildDefinition's fallback to FixedProduct.
    /// </summary>
    public bool GiftIsFixed => GiftSelection is null
        || GiftSelection.Value != Galvotec.Pos.Contracts.Promotions.GiftSelection.Cheapest;
    [ObservableProperty] private bool _autoAddGift = true;

    public ObservableCollection<TierEditor> Tiers { get; } = new();

    partial void OnRewardKindChanged(Choice<PromotionRewardKind>? value)
        => OnPropertyChanged(nameof(ShowPerItemFixedPriceNote));

    partial void OnGiftSelectionChanged(Choice<GiftSelection>? value)
        => OnPropertyChanged(nameof(GiftIsFixed));

    public bool ShowPerItemFixedPriceNote
        => Kind == PromotionKind.ItemDiscount && RewardKind?.Value == PromotionRewardKind.FixedPrice;

    /// <summary>
    /// The first tier starts at 500. Each further tier doubles the last tier's threshold, e.g. 500
    /// then 1000, then 2000. If the last threshold text cannot be parsed, the new one becomes "0".
    /// </summary>
    [RelayCommand]
    private void AddTier() => Tiers.Add(new TierEditor
    {
        Threshold = (Tiers.Count == 0 ? 500m : (Dec(Tiers[^1].Threshold) ?? 0) * 2).ToString("0.##", Tr)
    });

    [RelayCommand]
    private void RemoveTier(TierEditor? t)
    {
        if (t is not null)
            Tiers.Remove(t);
    }

    // ----- Paket bileşenleri -----
    [RelayCommand]
    private void AddComponent() => Components.Add(NewComponent());

    [RelayCommand]
    private void RemoveComponent(BundleComponentEditor? c)
    {
        if (c is not null)
            Components.Remove(c);
    }

    /// <summary>
    /// Hands the editor IncludedProducts as a method group, so a component can list the active
    /// product names its own selected targets cover.
    /// </summary>
    private BundleComponentEditor NewComponent() => new(IncludedProducts);

    /// <summary>Seçili hedeflerin (ürünler ve kategoriler) kapsadığı aktif ürün adları.</summary>
    private IReadOnlyList<string> IncludedProducts(IEnumerable<SelectableTarget> targets)
    {
        // The targets are materialised once because they are read twice below. A product is
        // included if it is active and either its id or its category id is selected. Names are
        // made distinct and sorted the Turkish way. For example, a ticked drinks category plus one
        // ticked dessert yields every active drink plus that dessert.
        var list = targets.ToList();
        var categories = list.Where(t => t.IsCategory).Select(t => t.Id).ToHashSet();
        var products = list.Where(t => !t.IsCategory).Select(t => t.Id).ToHashSet();
        return _products
            .Where(p => p.IsActive && (products.Contains(p.Id) || categories.Contains(p.CategoryId)))
            .Select(p => p.Name).Distinct()
            .OrderBy(n => n, StringComparer.Create(Tr, true)).ToList();
    }

    // ----- Zaman -----
    public ObservableCollection<DayToggle> Days { get; } = new();
    public ObservableCollection<TimeWindowEditor> TimeWindows { get; } = new();
    public ObservableCollection<ChannelToggle> Channels { get; } = new();
    /// <summary>
    /// Dates are kept as DateTime for the date pickers. BuildDefinition keeps only the date part.
    /// </summary>
    [ObservableProperty] private DateTime? _startDate;
    [ObservableProperty] private DateTime? _endDate;
    /// <summary>
    /// Free text; BuildDefinition splits it into a list of codes.
    /// </summary>
    [ObservableProperty] private string? _branchCodes;

    [RelayCommand]
    private void AddTimeWindow() => TimeWindows.Add(new TimeWindowEditor());

    [RelayCommand]
    private void RemoveTimeWindow(TimeWindowEditor? w)
    {
        if (w is not null)
            TimeWindows.Remove(w);
    }

    /// <summary>Tek tıkla hafta içi / hafta sonu gün seçimi.</summary>
    [RelayCommand]
    private void SelectWeekdays()
    {
        // Ticks Monday to Friday and clears Saturday and Sunday. SelectWeekend does the opposite.
        foreach (var d in Days)
            d.IsSelected = d.Day is not (DayOfWeek.Saturday or DayOfWeek.Sunday);
    }

    [RelayCommand]
    private void SelectWeekend()
    {
        foreach (var d in Days)
            d.IsSelected = d.Day is DayOfWeek.Saturday or DayOfWeek.Sunday;
    }

    /// <summary>
    /// Ticking a target changes no property of this view model, so the view calls this to rebuild
    /// the summary text.
    /// </summary>
    [RelayCommand]
    private void RefreshSelection() => OnPropertyChanged(nameof(SelectedTargetsText));

    // ----- Birleşebilirlik -----
    [ObservableProperty] private bool _requiresCoupon;
    [ObservableProperty] private bool _requiresStaff;
    /// <summary>
    /// Staff daily limits are only sent when RequiresStaff is on; otherwise BuildDefinition nulls
    /// them.
    /// </summary>
    [ObservableProperty] private string? _staffDailyLimitAmount;
    [ObservableProperty] private string? _staffDailyLimitCount;
    [ObservableProperty] private bool _requiresLoyaltyMember;
    [ObservableProperty] private bool _requiresCustomer;
    [ObservableProperty] private bool _firstOrderOnly;
    [ObservableProperty] private string? _minimumOrderAmount;
    [ObservableProperty] private string? _maxApplicationsPerOrder;
    [ObservableProperty] private string? _maxUsesPerDay;
    [ObservableProperty] private string? _maxDiscountPerOrder;
    /// <summary>
    /// Sent as is in the definition; this code does not read it.
    /// </summary>
    [ObservableProperty] private int _priority;
    [ObservableProperty] private bool _exclusive;
    [ObservableProperty] private bool _applyToManuallyDiscountedLines;
    [ObservableProperty] private bool _allowWithManualOrderDiscount;

    /// <summary>
    /// ExclusiveNote depends on Exclusive and is computed on read, so it is re-announced here.
    /// </summary>
    partial void OnExclusiveChanged(bool value)
        => OnPropertyChanged(nameof(ExclusiveNote));

    /// <summary>Masa kanalında açık, koşulsuz ve sınırsız ürün indirimi QR menüde fiyat olarak gösterilir.</summary>
    public bool VisibleOnQrMenu
        => Kind == PromotionKind.ItemDiscount
           && Channels.Any(c => c.Type == OrderType.DineIn && c.IsSelected)
           && !RequiresCoupon && !RequiresStaff && !RequiresLoyaltyMember
           && !RequiresCustomer && !FirstOrderOnly
           && string.IsNullOrWhiteSpace(MinimumOrderAmount)
           && string.IsNullOrWhiteSpace(MaxApplicationsPerOrder)
           && string.IsNullOrWhiteSpace(MaxUsesPerDay)
           && string.IsNullOrWhiteSpace(MaxDiscountPerOrder);
    /// <summary>
    /// Shows as visible only for an item discount with the table channel ticked, no customer or
    /// coupon condition, and every limit field blank. Any non-blank limit text hides it, even text
    /// that would not parse.
    /// </summary>
    public string QrMenuVisibilityText => VisibleOnQrMenu
        ? "QR menüde görünür: kampanya fiyatı menüde üstü çizili normal fiyatın yanında, fiş etiketiyle gösterilir (saat penceresinde)."
        : "QR menüde görünmez (koşullu kampanya): yalnız herkese açık, koşulsuz ürün/kategori indirimleri menüde fiyat olarak gösterilir.";
    /// <summary>Münhasır kampanya bildirimi — hangi aktif kampanyalarla birlikte
    /// uygulanmayacağını gösterir.</summary>
    public string? ExclusiveNote
    {
        get
        {
            // A stackable promotion gets no note at all.
            if (!Exclusive) return null;
            // Lists active, non-archived promotions other than the one being edited. Duplicate
            // names collapse into one entry.
            var others = _others.Where(o => o.IsActive && !o.IsArchived && o.Id != EditId)
                .Select(o => o.Name).Distinct().ToList();
            if (others.Count == 0)
                return "Kampanyanın kendisi adisyondaki her uygun eşleşmeye yine uygulanır.";
            // Long lists are cut to five names, e.g. eight others give five names and " ve 3
            // kampanya daha".
            var names = others.Count > 5
                ? string.Join(", ", others.Take(5)) + $" ve {others.Count - 5} kampanya daha"
                : string.Join(", ", others);
            return $"Bu kampanya {names} ile aynı adisyonda birlikte uygulanmaz. Adisyona bunlardan müşteriye en çok kazandıran tek kampanya uygulanır. Kampanyanın kendisi adisyondaki her uygun eşleşmeye yine uygulanır.";
        }
    }

    // ----- Önizleme -----
    public ObservableCollection<PreviewLineEditor> PreviewLines { get; } = new();
    /// <summary>
    /// A null choice is treated as table service when the request is built.
    /// </summary>
    [ObservableProperty] private Choice<OrderType>? _previewOrderType;
    [ObservableProperty] private DateTime _previewAt = DateTime.Now;
    [ObservableProperty] private string? _previewCoupon;
    [ObservableProperty] private PromotionPreviewDto? _preview;
    [ObservableProperty] private string? _receiptPreview;

    /// <summary>
    /// The channel-order type is not offered here, so previews only cover the three directly taken
    /// order types.
    /// </summary>
    public IReadOnlyList<Choice<OrderType>> PreviewOrderTypes { get; } = new[]
    {
        new Choice<OrderType>(OrderType.DineIn, "Masa"),
        new Choice<OrderType>(OrderType.TakeAway, "Al götür"),
        new Choice<OrderType>(OrderType.Delivery, "Paket")
    };

    [RelayCommand]
    private void AddPreviewLine()
        => PreviewLines.Add(new PreviewLineEditor
            { Product = _products.FirstOrDefault(p => p.IsActive) });

    [RelayCommand]
    private void RemovePreviewLine(PreviewLineEditor? l)
    {
        if (l is not null)
            PreviewLines.Remove(l);
    }

    [RelayCommand]
    private async Task RunPreviewAsync()
    {
        // Lines without a product or with a quantity of zero or less are skipped rather than
        // rejected.
        var lines = PreviewLines.Where(l => l.Product is not null && l.Quantity > 0)
            .Select(l => new PromotionPreviewLine { ProductId = l.Product!.Id, Quantity = l.Quantity })
            .ToList();
        if (lines.Count == 0)
        {
            StepError = "Önizleme için en az bir ürün ekleyin.";
            return;
        }

        // IsBusy is reset in the finally block, so a failing call still releases the busy state.
        IsBusy = true;
        try
        {
            // PreviewAt is local time (DateTime.Now by default), so the offset comes from the
            // machine's time zone.
            var at = new DateTimeOffset(PreviewAt);
            // Previews the unsaved draft rather than the stored promotion. A blank coupon box
            // still sends a fixed placeholder code when a coupon is required, so coupon-gated
            // drafts can be tried. Customer is true if either customer flag is set, mirroring
            // BuildDefinition.
            var res = await _ctx.Api.PreviewPromotionsAsync(new PromotionPreviewRequest
            {
                Lines = lines,
                OrderType = PreviewOrderType?.Value ?? OrderType.DineIn,
                At = at,
                Draft = BuildDefinition(),
                CouponCode = string.IsNullOrWhiteSpace(PreviewCoupon)
                    ? (RequiresCoupon ? "ONIZLEME" : null) : PreviewCoupon.Trim(),
                Staff = RequiresStaff,
                LoyaltyMember = RequiresLoyaltyMember,
                Customer = RequiresCustomer || FirstOrderOnly
            });
            Preview = res;
            ReceiptPreview = Preview.ReceiptPreview;
            // An empty result is shown as a step error but does not block moving on; ValidateStep
            // never checks the preview step.
            StepError = Preview.Applied.Any() ? null
                : "Bu sepete kampanya uygulanmadı (saat/gün/kanal ya da ürün koşulunu kontrol edin).";
        }
        catch (Galvotec.Pos.Desktop.Services.Api.ApiException ex) when (ex.Code == "promotion_invalid")
        {
            // Server rule violations appear inline on the step. Every other failure goes to the
            // shared error handler.
            StepError = ex.Message;
        }
        catch (Exception ex)
        {
            await _ctx.Errors.HandleAsync(ex, "Kampanya önizleme");
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ----- Kaydet -----
    [RelayCommand]
    private async Task SaveAsync()
    {
        // Adımları doğrula; ilk hatalı adıma dön.
        for (var step = PromotionWizardStep.Target; step <= PromotionWizardStep.Schedule; step++)
        {
            // Rechecks every step from Target through Schedule, relying on their enum order, and
            // jumps back to the first failing step. The Template step is not rechecked here.
            StepError = ValidateStep(step);
            if (StepError is not null)
            {
                StepIndex = (int)step;
                return;
            }
        }

        IsBusy = true;
        try
        {
            var draft = BuildDefinition();
            PromotionDto saved;
            // The Guid pattern picks update for an existing id and create otherwise.
            var editId = EditId;
            if (editId is Guid id)
                saved = await _ctx.Api.UpdatePromotionAsync(id, draft);
            else
                saved = await _ctx.Api.CreatePromotionAsync(draft);

            // Stores the server's id, so a repeated save from the same wizard updates instead of
            // creating a duplicate.
            EditId = saved.Id;
            Saved?.Invoke(saved);
        }
        catch (Galvotec.Pos.Desktop.Services.Api.ApiException ex) when (ex.Code is "promotion_invalid" or "promotion_central_readonly")
        {
            // A centrally managed promotion that cannot be changed locally, or a server-side rule
            // failure, appears as an inline message.
            StepError = ex.Message;
        }
        catch (Exception ex)
        {
            await _ctx.Errors.HandleAsync(ex, "Kampanya kaydet");
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ----- Doğrulama / oluşturma / yükleme -----
    public string? ValidateStep(PromotionWizardStep step)
    {
        // Anlık form değeri değil, aynı sınırları kullanan canlı taslağı test et.
        var def = BuildDefinition();
        // The checks run on the built definition, so they see the same trimming, parsing and
        // filtering that will be saved. For example, reward text "abc" becomes 0 and fails the
        // percent range.
        switch (step)
        {
            case PromotionWizardStep.Template:
                // Editing passes even when no template matched the stored one.
                if (SelectedTemplate is null && !IsEditing)
                    return "Bir kampanya türü seçin.";
                return null;
            case PromotionWizardStep.Target:
                if (string.IsNullOrWhiteSpace(def.Name))
                    return "Kampanyaya bir ad verin.";
                // AllProducts alone satisfies the target requirement. Kinds that do not use
                // targets skip the check.
                if (UsesTarget && !def.Target.AllProducts
                                 && def.Target.ProductIds.Count == 0
                                 && def.Target.CategoryIds.Count == 0)
                    return "En az bir ürün ya da kategori seçin.";
                // This fires only when some bundle components have targets and others do not. If
                // none have targets, the next check reports it instead.
                if (IsBundle && Components.Any(c => !c.HasTargets)
                    && Components.Count(c => c.HasTargets) >= 1)
                    return "Her bileşen için en az bir ürün ya da kategori seçin.";
                // A bundle passes with at least two targeted components, or with one component
                // whose quantity is at least 2. For example, a single component of quantity 2
                // passes, while one of quantity 1, or no components at all, fails.
                if (IsBundle && def.Components.Count < 2
                             && def.Components.Sum(c => c.Quantity) < 2)
                    return "Paket için en az iki bileşen seçin.";
                return null;
            case PromotionWizardStep.Reward:
                // Percent must be above 0 and at most 100: "0" and "150" fail, "100" passes.
                // Fixed-price rewards get no range check here.
                if (UsesReward
                    && RewardKind?.Value == PromotionRewardKind.Percent
                    && (def.RewardValue <= 0 || def.RewardValue > 100))
                    return "Yüzde 0 ile 100 arasında olmalı.";
                if (UsesReward
                    && RewardKind?.Value == PromotionRewardKind.Amount
                    && def.RewardValue <= 0)
                    return "İndirim tutarı girin.";
                // For example, buy 3 pay 2 passes. Buy 2 pay 2 and buy 1 pay anything fail.
                if (IsBuyXPayY && (BuyQuantity < 2 || PayQuantity < 1 || PayQuantity >= BuyQuantity))
                    return "Ödenen adet alınan adetten az olmalı (ör. 3 al 2 öde).";
                if (IsGift && GiftIsFixed && GiftProduct is null)
                    return "Hediye ürünü seçin.";
                // In cheapest-gift mode, BuildDefinition always fills GiftTarget for this kind, so
                // this requires at least one ticked gift candidate.
                if (IsGift && !GiftIsFixed
                    && def.GiftTarget is { } gt && gt.ProductIds.Count == 0 && gt.CategoryIds.Count == 0)
                    return "Hediye olabilecek ürün/kategorileri seçin.";
                if (IsBasket && def.Tiers.Count == 0)
                    return "En az bir kademe (eşik + indirim) ekleyin.";
                return null;
            case PromotionWizardStep.Schedule:
                // All four channels cleared leaves the promotion nowhere to apply, so this is
                // rejected.
                if (def.Channels.Count == 0)
                    return "En az bir satış kanalı seçin.";
                // A start and end on the same day is allowed. An open start or end date skips the
                // check.
                if (def.Schedule is { StartDate: { } s, EndDate: { } e } && e < s)
                    return "Bitiş tarihi başlangıçtan önce olamaz.";
                // BuildDefinition silently drops windows that do not parse, so this check is the
                // only place a mistyped time is reported.
                if (TimeWindows.Any(w => Time(w.Start) is null || Time(w.End) is null))
                    return "Saatleri SS:dd biçiminde girin (ör. 15:00).";
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Builds a fresh definition on each call. Validation, preview and save all use it, so any
    /// change here affects all three.
    /// </summary>
    public PromotionDefinitionDto BuildDefinition()
    {
        // Kind-specific fields are zeroed or nulled unless the kind uses them. Components without
        // targets are dropped, and quantities are raised to 1 and NthItem to 2. FirstOrderOnly
        // forces RequiresCustomer. Branch codes are split on comma, semicolon or space and
        // upper-cased, e.g. "ist01; ank02" gives IST01 and ANK02.
        var def = new PromotionDefinitionDto
        {
            Name = Name.Trim(),
            ReceiptLabel = string.IsNullOrWhiteSpace(ReceiptLabel) ? null : ReceiptLabel.Trim(),
            Kind = Kind,
            Template = SelectedTemplate?.Template ?? PromotionTemplate.ProductDiscount,
            IsActive = IsActive,
            Priority = Priority,
            Stacking = Exclusive ? PromotionStacking.Exclusive : PromotionStacking.Stackable,
            Target = TargetOf(Targets, AllProducts),
            RewardKind = RewardKind?.Value ?? PromotionRewardKind.Percent,
            RewardValue = Dec(RewardValue) ?? 0,
            Components = Components.Where(c => c.HasTargets)
                .Select(c => new BundleComponentDto
                {
                    Label = string.IsNullOrWhiteSpace(c.Label) ? null : c.Label.Trim(),
                    Quantity = Math.Max(1, c.Quantity),
                    Target = c.ToTarget()
                }).ToList(),
            BuyQuantity = Kind == PromotionKind.BuyXPayY ? BuyQuantity : 0,
            PayQuantity = Kind == PromotionKind.BuyXPayY ? PayQuantity : 0,
            GiftTarget = Kind == PromotionKind.BuyXGetY && !GiftIsFixed ? TargetOf(GiftTargets) : null,
            GiftQuantity = Math.Max(1, GiftQuantity),
            GiftSelection = GiftSelection?.Value ?? Galvotec.Pos.Contracts.Promotions.GiftSelection.FixedProduct,
            GiftProductId = Kind == PromotionKind.BuyXGetY && GiftIsFixed ? GiftProduct?.Id : null,
            AutoAddGift = AutoAddGift,
            NthItem = Math.Max(2, NthItem),
            Tiers = Tiers.Select(t => new BasketTierDto
            {
                Threshold = Dec(t.Threshold) ?? 0, Kind = t.Kind, Value = Dec(t.Value) ?? 0
            }).ToList(),
            MaxApplicationsPerOrder = Int(MaxApplicationsPerOrder),
            MaxUsesPerDay = Int(MaxUsesPerDay), MaxDiscountPerOrder = Dec(MaxDiscountPerOrder),
            MinimumOrderAmount = Dec(MinimumOrderAmount),
            Schedule = new PromotionScheduleDto
            {
                StartDate = StartDate is { } sd ? DateOnly.FromDateTime(sd) : null,
                EndDate = EndDate is { } ed ? DateOnly.FromDateTime(ed) : null,
                Days = Days.Where(d => d.IsSelected).Select(d => d.Day).ToList(),
                TimeWindows = TimeWindows
                    .Select(w => (start: Time(w.Start), end: Time(w.End)))
                    .Where(w => w.start is not null && w.end is not null)
                    .Select(w => new PromotionTimeWindowDto { Start = w.start!.Value, End = w.end!.Value })
                    .ToList()
            },
            Channels = Channels.Where(c => c.IsSelected).Select(c => c.Type).ToList(),
            BranchCodes = (BranchCodes ?? string.Empty)
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Trim().ToUpperInvariant()).ToList(),
            RequiresCoupon = RequiresCoupon, RequiresStaff = RequiresStaff,
            StaffDailyLimitAmount = RequiresStaff ? Dec(StaffDailyLimitAmount) : null,
            StaffDailyLimitCount = RequiresStaff ? Int(StaffDailyLimitCount) : null,
            RequiresLoyaltyMember = RequiresLoyaltyMember,
            RequiresCustomer = RequiresCustomer || FirstOrderOnly,
            FirstOrderOnly = FirstOrderOnly,
            ApplyToManuallyDiscountedLines = ApplyToManuallyDiscountedLines,
            AllowWithManualOrderDiscount = AllowWithManualOrderDiscount
        };
        return def;
    }

    /// <summary>
    /// With all set, both id lists are empty; otherwise the ticked entries are split into product
    /// and category ids.
    /// </summary>
    private PromotionTargetDto TargetOf(IEnumerable<SelectableTarget> items, bool all = false)
        => new()
        {
            AllProducts = all,
            ProductIds = all ? new List<Guid>() : items.Where(t => t.IsSelected && !t.IsCategory).Select(t => t.Id).ToList(),
            CategoryIds = all ? new List<Guid>() : items.Where(t => t.IsSelected && t.IsCategory).Select(t => t.Id).ToList()
        };

    /// <summary>
    /// Order matters for notifications only. Kind is set first so its dependent flags update, and
    /// the summary text is announced at the end because the tick loops raise nothing on this view
    /// model.
    /// </summary>
    public void Load(PromotionDefinitionDto d)
    {
        Name = d.Name;
        ReceiptLabel = d.ReceiptLabel;
        IsActive = d.IsActive;
        Kind = d.Kind;
        AllProducts = d.Target.AllProducts;
        // Only ids that match an entry in Targets get ticked. Stored ids of inactive or unknown
        // products and categories have no entry, and are not carried into the next
        // BuildDefinition.
        foreach (var t in Targets)
            t.IsSelected = d.Target.ProductIds.Contains(t.Id) || d.Target.CategoryIds.Contains(t.Id);

        // An unknown reward kind falls back to the first choice, percent.
        RewardKind = RewardKinds.FirstOrDefault(r => r.Value == d.RewardKind) ?? RewardKinds[0];
        RewardValue = d.RewardValue.ToString("0.##", Tr);
        // Non-buy-pay definitions store zeros, so the form falls back to the example 3 and 2
        // instead of showing zeros.
        BuyQuantity = d.BuyQuantity > 0 ? d.BuyQuantity : 3;
        PayQuantity = d.PayQuantity > 0 ? d.PayQuantity : 2;
        // Taken as stored, which may be below 2; BuildDefinition raises it to 2 again when saving.
        NthItem = d.NthItem;
        GiftQuantity = d.GiftQuantity;
        // First, not FirstOrDefault: a stored selection value outside the two listed choices
        // throws.
        GiftSelection = GiftSelections.First(g => g.Value == d.GiftSelection);
        // Null if the stored gift product is not in the product list.
        GiftProduct = d.GiftProductId is Guid gid
            ? _products.FirstOrDefault(p => p.Id == gid) : null;
        foreach (var t in GiftTargets)
            t.IsSelected = d.GiftTarget is { } gt && (gt.ProductIds.Contains(t.Id) || gt.CategoryIds.Contains(t.Id));
        AutoAddGift = d.AutoAddGift;

        Components.Clear();
        foreach (var c in d.Components)
        {
            var ed = NewComponent();
            ed.Label = c.Label ?? string.Empty;
            ed.Quantity = c.Quantity;
            foreach (var t in Targets.Where(t => t.IsCategory
                ? c.Target.CategoryIds.Contains(t.Id) : c.Target.ProductIds.Contains(t.Id)))
                ed.Targets.Add(t);
            // Component ids with no matching entry in Targets, such as inactive categories or
            // products, are kept on the editor separately instead of being discarded.
            ed.KeptCategoryIds.AddRange(c.Target.CategoryIds.Where(id => !Targets.Any(t => t.IsCategory && t.Id == id)));
            ed.KeptProductIds.AddRange(c.Target.ProductIds.Where(id => !Targets.Any(t => !t.IsCategory && t.Id == id)));
            Components.Add(ed);
        }

        // Tier amounts are formatted with the Turkish culture, e.g. 1250.5 becomes "1250,5", which
        // Dec parses back to the same value.
        Tiers.Clear();
        foreach (var t in d.Tiers)
            Tiers.Add(new TierEditor
            {
                Threshold = t.Threshold.ToString("0.##", Tr), Kind = t.Kind,
                Value = t.Value.ToString("0.##", Tr)
            });

        // Dates become midnight DateTimes for the pickers. BuildDefinition strips the time again.
        StartDate = d.Schedule.StartDate?.ToDateTime(TimeOnly.MinValue);
        EndDate = d.Schedule.EndDate?.ToDateTime(TimeOnly.MinValue);
        foreach (var day in Days)
            day.IsSelected = d.Schedule.Days.Contains(day.Day);
        TimeWindows.Clear();
        // Times are formatted as invariant HH:mm, which the invariant-culture Time parser reads
        // back unchanged.
        foreach (var w in d.Schedule.TimeWindows)
            TimeWindows.Add(new TimeWindowEditor
            {
                Start = w.Start.ToString("HH:mm", CultureInfo.InvariantCulture),
                End = w.End.ToString("HH:mm", CultureInfo.InvariantCulture)
            });
        foreach (var c in Channels)
            c.IsSelected = d.Channels.Contains(c.Type);
        // Joined with ", ". BuildDefinition splits on both comma and space, so the codes
        // round-trip.
        BranchCodes = d.BranchCodes.Count == 0 ? null : string.Join(", ", d.BranchCodes);

        RequiresCoupon = d.RequiresCoupon;
        RequiresStaff = d.RequiresStaff;
        // Missing optional limits become null text, so the fields show empty rather than 0.
        StaffDailyLimitAmount = d.StaffDailyLimitAmount?.ToString("0.##", Tr);
        StaffDailyLimitCount = d.StaffDailyLimitCount?.ToString(Tr);
        RequiresLoyaltyMember = d.RequiresLoyaltyMember;
        RequiresCustomer = d.RequiresCustomer;
        FirstOrderOnly = d.FirstOrderOnly;
        MinimumOrderAmount = d.MinimumOrderAmount?.ToString("0.##", Tr);
        MaxApplicationsPerOrder = d.MaxApplicationsPerOrder?.ToString(Tr);
        MaxUsesPerDay = d.MaxUsesPerDay?.ToString(Tr);
        MaxDiscountPerOrder = d.MaxDiscountPerOrder?.ToString("0.##", Tr);
        Priority = d.Priority;
        Exclusive = d.Stacking == PromotionStacking.Exclusive;
        ApplyToManuallyDiscountedLines = d.ApplyToManuallyDiscountedLines;
        AllowWithManualOrderDiscount = d.AllowWithManualOrderDiscount;
        OnPropertyChanged(nameof(SelectedTargetsText));
    }

    /// <summary>
    /// Parses with the Turkish culture and allows a sign and group separators: "12,5" gives 12.5
    /// and "1.250" gives 1250. Null, blank or unparsable text gives null.
    /// </summary>
    private static decimal? Dec(string? s)
        => decimal.TryParse(s?.Trim(), NumberStyles.Number, Tr, out var d) ? d : null;
    /// <summary>
    /// Integer counterpart of Dec: trimmed, Turkish culture, null for blank or bad input.
    /// </summary>
    private static int? Int(string? s)
        => int.TryParse(s?.Trim(), NumberStyles.Integer, Tr, out var i) ? i : null;
    /// <summary>
    /// Uses the invariant culture, so "15:00" parses and "abc" or null gives null. Both the
    /// Schedule validation and BuildDefinition rely on this null.
    /// </summary>
    private static TimeOnly? Time(string? s)
        => TimeOnly.TryParse(s, CultureInfo.InvariantCulture, out var t) ? t : null;
}
