/*
 * Holds the filter state for the reports' shared filter bar and turns it into an ExecReportFilter:
 * a date range chosen by preset or by hand, comparison on/off and mode, chart granularity, and
 * optional extra filters for area, category, user, payment type and hour range. Initialize fills
 * the option lists, restores the saved state from the store or falls back to this month with
 * previous-period comparison, and then repairs any selection the new lists cannot hold. Every edit
 * runs through property-change hooks that call Raise, which refreshes the derived labels and fires
 * Changed. A shared _suppress flag silences those hooks while several properties change together,
 * so listeners get a single notification.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Reports;

/// <summary>
/// Üstteki tek filtre çubuğu — bütün analizlerin ortak denetimi. Yalnız UI'dır:
/// filtreyi üretir.
/// </summary>
public sealed partial class ExecFilterBarViewModel : ObservableObject
{
    /// <summary>
    /// Display order of the seven preset chips; the constructor builds one PresetChip per entry in
    /// this order.
    /// </summary>
    public static readonly ReportPreset[] PresetOrder =
    [
        ReportPreset.Today, ReportPreset.Yesterday, ReportPreset.ThisWeek,
        ReportPreset.LastMonth, ReportPreset.ThisMonth, ReportPreset.ThisYear,
        ReportPreset.Custom,
    ];

    /// <summary>
    /// Source of the last saved filter state, read once in Initialize.
    /// </summary>
    private readonly IExecFilterStore _store;
    /// <summary>
    /// While true, Raise does nothing and the From/To hooks skip range fixing and preset detection.
    /// Multi-step updates set it so that only one notification goes out when they finish.
    /// </summary>
    private bool _suppress;

    [ObservableProperty] private ReportPreset _preset;
    [ObservableProperty] private DateTime _from;
    [ObservableProperty] private DateTime _to;
    [ObservableProperty] private bool _compareEnabled;
    [ObservableProperty] private ComparisonMode _compareMode;
    /// <summary>
    /// The selected entry objects are stored, not raw values; EnsureSelections and Restore point
    /// them back at entries in the current choice lists.
    /// </summary>
    [ObservableProperty] private ExecChoice<ChartGranularity> _granularity;
    [ObservableProperty] private ExecChoice<Guid?> _area;
    [ObservableProperty] private ExecChoice<Guid?> _category;
    [ObservableProperty] private ExecChoice<Guid?> _user;
    [ObservableProperty] private ExecChoice<PaymentType?> _payment;
    /// <summary>
    /// A null Value in the hour choices means no bound; HourFrom and HourTo are picked on their
    /// own, and nothing here stops From from being later than To.
    /// </summary>
    [ObservableProperty] private ExecChoice<int?> _hourFrom;
    [ObservableProperty] private ExecChoice<int?> _hourTo;
    [ObservableProperty] private bool _supportsCompare;
    [ObservableProperty] private bool _supportsGranularity;
    [ObservableProperty] private bool _supportsExtraFilters;

    public ExecFilterBarViewModel(IExecFilterStore store)
    {
        _store = store;
        // Chips are made once, so the selection loops later only flip IsSelected on these same
        // instances.
        Presets = PresetOrder.Select(p => new PresetChip(p)).ToList();
        GranularityChoices = new[]
        {
            ChartGranularity.Auto, ChartGranularity.Hour, ChartGranularity.Day,
            ChartGranularity.Week, ChartGranularity.Month,
        }.Select(g => new ExecChoice<ChartGranularity>(g, ReportPeriods.GranularityName(g))).ToList();

        // The leading null entry is the "all payments" choice, which keeps index 0 usable as the
        // reset value in ClearExtra and as the fallback in EnsureSelections.
        PaymentChoices = new[] { new ExecChoice<PaymentType?>(null, "Tümü") }
            .Concat(new[]
            {
                PaymentType.Cash, PaymentType.CreditCard, PaymentType.OnAccount, PaymentType.MealCard,
            }.Select(p => new ExecChoice<PaymentType?>(p, ExecFilterText.PaymentName(p)))).ToList();

        // HourChoices(0, 23) gives 25 entries: the null "all" entry followed by hours 0 through
        // 23.
        HourFromChoices = HourChoices(0, 23);
        HourToChoices = HourChoices(0, 23);

        // Each list starts with only the shared AllChoice, so Find has a valid fallback before
        // Initialize supplies real options.
        Areas = new ObservableCollection<ExecChoice<Guid?>> { AllChoice };
        Categories = new ObservableCollection<ExecChoice<Guid?>> { AllChoice };
        Users = new ObservableCollection<ExecChoice<Guid?>> { AllChoice };
    }

    /// <summary>
    /// One shared instance for every Guid list. Fill checks for it by reference at index 0.
    /// </summary>
    private static readonly ExecChoice<Guid?> AllChoice = new(null, "Hepsi");

    /// <summary>
    /// Range(first, last - first + 1) yields every hour from first to last inclusive, each preceded
    /// in the list by the null entry.
    /// </summary>
    private static IReadOnlyList<ExecChoice<int?>> HourChoices(int first, int last) =>
        new[] { new ExecChoice<int?>(null, "Tümü") }
            .Concat(Enumerable.Range(first, last - first + 1)
                .Select(h => new ExecChoice<int?>(h, ExecReportTexts.HourLabel(h)))).ToList();

    /// <summary>
    /// Raised by Raise after user-driven changes. Initialize does not fire it; it only refreshes
    /// the derived properties.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Starts as the machine's date and is replaced by the options' Today in Initialize. Preset
    /// resolution and detection use this value, not the clock.
    /// </summary>
    public DateOnly Today { get; private set; } = DateOnly.FromDateTime(DateTime.Today);
    public ExecFilterOptionsDto? Options { get; private set; }

    public IReadOnlyList<PresetChip> Presets { get; }
    public IReadOnlyList<ExecChoice<ChartGranularity>> GranularityChoices { get; }
    public IReadOnlyList<ExecChoice<int?>> HourFromChoices { get; }
    public IReadOnlyList<ExecChoice<int?>> HourToChoices { get; }
    public IReadOnlyList<ExecChoice<PaymentType?>> PaymentChoices { get; }
    public ObservableCollection<ExecChoice<Guid?>> Areas { get; }
    public ObservableCollection<ExecChoice<Guid?>> Categories { get; }
    public ObservableCollection<ExecChoice<Guid?>> Users { get; }

    // ─── Tanımlar: panelin ve şeritteki rozetin tek okuyacağı yer. ──────────

    /// <summary>Seçili zaman aralığının adı.</summary>
    public string PeriodLabel => ReportPeriods.PresetName(Preset);

    /// <summary>
    /// Depends on SupportsCompare, CompareEnabled and CompareMode, so the SupportsCompare hook and
    /// RaiseDerived both announce it.
    /// </summary>
    public string CompareLabel => ExecReportTexts.CompareShort(SupportsCompare, CompareEnabled, CompareMode);

    /// <summary>Açık filtre sayısı — şeritteki sade rozette (prensip: sayı olarak).</summary>
    public int FilterBadge => SupportsExtraFilters ? ExtraCount : 0;
    /// <summary>
    /// True only when the tab allows extra filters and at least one of them is set.
    /// </summary>
    public bool HasFilterBadge => FilterBadge > 0;

    /// <summary>Ayrıntı paneli açık mı.</summary>
    [ObservableProperty] private bool _isExpanded;

    /// <summary>
    /// Toggles the detail panel; it does not touch ShowMore.
    /// </summary>
    [RelayCommand]
    private void ToggleExpanded() => IsExpanded = !IsExpanded;

    /// <summary>Filtreler rozetine tıklanınca: paneli aç, ek filtreleri göster.</summary>
    [RelayCommand]
    private void OpenFilters()
    {
        // Opens the panel and also reveals the extra controls, but only for tabs that take extra
        // filters.
        IsExpanded = true;
        if (SupportsExtraFilters) ShowMore = true;
    }

    /// <summary>
    /// Seçili sekmenin ölçütleri.
    /// </summary>
    public void ApplyCapabilities(IExecReportTab tab)
    {
        // A null tab counts as supporting everything. MoreVisible is announced by hand here
        // because it is computed and not raised by these setters' own hooks in every case.
        SupportsCompare = tab?.SupportsCompare ?? true;
        SupportsGranularity = tab?.SupportsGranularity ?? true;
        SupportsExtraFilters = tab?.SupportsExtraFilters ?? true;
        OnPropertyChanged(nameof(MoreVisible));
    }

    // ─── Görünüm: ekstra denetimler "Filtreler" kısayolunun ardındadır. ──────

    [ObservableProperty] private bool _showMore;

    /// <summary>Sadece Filtreler açıkken VE sekme ilgilendiriyorsa.</summary>
    public bool MoreVisible => SupportsExtraFilters && ShowMore;

    // ─── Kurulum ────────────────────────────────────────────────────────────

    public void Initialize(ExecFilterOptionsDto options)
    {
        // Keeps the previous flag and restores it in finally, so a call made while already
        // suppressed stays suppressed afterward.
        var saved = _suppress; _suppress = true;
        try
        {
            // Lists are refilled before the state is restored, so Find can match saved ids against
            // the new options.
            Options = options;
            Today = options.Today;
            Fill(Areas, options.Areas);
            Fill(Categories, options.Categories);
            Fill(Users, options.Users);

            // With no saved state, the default is this month with previous-period comparison
            // turned on.
            var state = _store.State;
            if (state is not null) Restore(state);
            else
            {
                SelectPresetInternal(ReportPreset.ThisMonth);           // varsayılan: bu ay
                CompareEnabled = true;
                CompareMode = ComparisonMode.PreviousPeriod;
            }
            // Catches selections still holding entries that are not in the current lists, for
            // example in the default branch where Area was never set.
            EnsureSelections();
        }
        finally { _suppress = saved; }
        // Runs after the flag is restored, so bindings refresh once. Changed is not fired.
        RaiseDerived();
    }

    /// <summary>
    /// Leaves AllChoice at index 0 and replaces everything after it with the source items. Example:
    /// [All, A, B] with source [C] becomes [All, C]. A null source leaves only AllChoice.
    /// </summary>
    private static void Fill(ObservableCollection<ExecChoice<Guid?>> target,
        IReadOnlyList<FilterOptionDto> source)
    {
        if (target.Count == 0 || target[0] != AllChoice) target.Insert(0, AllChoice);
        while (target.Count > 1) target.RemoveAt(target.Count - 1);
        foreach (var item in source ?? [])
            target.Add(new ExecChoice<Guid?>(item.Id, item.Name));
    }

    /// <summary>
    /// Matches on Value. When no entry matches, it returns the list's first entry, or AllChoice
    /// when the list is empty, so the result is never null.
    /// </summary>
    private static ExecChoice<Guid?> Find(ObservableCollection<ExecChoice<Guid?>> list, Guid? id)
        => list.FirstOrDefault(c => c.Value == id) ?? (list.Count > 0 ? list[0] : AllChoice);

    /// <summary>
    /// Re-picks each selection from its current list. Granularity, payment and hour use equality
    /// against the existing entry, while the Guid lists use Find on the Value. Anything not found
    /// falls back to the first entry.
    /// </summary>
    private void EnsureSelections()
    {
        Granularity = GranularityChoices.FirstOrDefault(g => g == Granularity) ?? GranularityChoices[0];
        Area = Find(Areas, Area?.Value);
        Category = Find(Categories, Category?.Value);
        User = Find(Users, User?.Value);
        Payment = PaymentChoices.FirstOrDefault(p => p == Payment) ?? PaymentChoices[0];
        HourFrom = HourFromChoices.FirstOrDefault(h => h == HourFrom) ?? HourFromChoices[0];
        HourTo = HourToChoices.FirstOrDefault(h => h == HourTo) ?? HourToChoices[0];
    }

    // ─── Durum: sayfa yeniden çizilince kalem/kâr sekmesine dönmez. ─────────

    private void Quietly(Action action)
    {
        // Same save-and-restore pattern as Initialize. The hooks use it to put back a value after
        // a null selection without firing Raise twice.
        var saved = _suppress; _suppress = true;
        try { action(); } finally { _suppress = saved; }
    }

    /// <summary>
    /// Called only from Initialize, while suppressed, so none of these assignments triggers preset
    /// detection or Changed.
    /// </summary>
    private void Restore(ExecFilterState s)
    {
        Preset = s.Preset;
        // A Custom preset keeps its stored dates. Any other preset is resolved again against
        // Today, so a saved "this week" follows the current date.
        var (a, b) = s.Preset == ReportPreset.Custom
            ? (s.From, s.To)
            : ReportPeriods.Resolve(s.Preset, Today);
        From = a.ToDateTime(TimeOnly.MinValue);
        To = b.ToDateTime(TimeOnly.MinValue);
        foreach (var p in Presets) p.IsSelected = p.Preset == s.Preset;

        CompareEnabled = s.CompareEnabled;
        // A stored mode of None is turned into PreviousPeriod, so re-enabling comparison always
        // has a real mode to use.
        CompareMode = s.CompareMode == ComparisonMode.None ? ComparisonMode.PreviousPeriod : s.CompareMode;
        Granularity = GranularityChoices.FirstOrDefault(g => g.Value == s.Granularity) ?? GranularityChoices[0];
        Area = Find(Areas, s.AreaId);
        Category = Find(Categories, s.CategoryId);
        User = Find(Users, s.UserId);
        Payment = PaymentChoices.FirstOrDefault(p => p.Value == s.Payment) ?? PaymentChoices[0];
        HourFrom = HourFromChoices.FirstOrDefault(h => h.Value == s.FromHour) ?? HourFromChoices[0];
        HourTo = HourToChoices.FirstOrDefault(h => h.Value == s.ToHour) ?? HourToChoices[0];

        // The extra-filters section opens on its own when the restored state has any extra filter
        // set.
        ShowMore = ExtraCount > 0;
    }

    /// <summary>
    /// Snapshot for the store. It keeps the raw selections even where the given tab ignores them,
    /// so switching tabs does not lose them.
    /// </summary>
    public ExecFilterState Capture(ExecReportTab? tab) => new(
        Preset, DateOnly.FromDateTime(From), DateOnly.FromDateTime(To),
        CompareEnabled, CompareMode, GranularityValue,
        Area?.Value, Category?.Value, User?.Value, Payment?.Value,
        HourFrom?.Value, HourTo?.Value, tab);

    /// <summary>Etkin ek filtre sayısı (alan, kategori, personel, ödeme, saat aralığı).</summary>
    public int ExtraCount =>
        (Area?.Value is null ? 0 : 1) + (Category?.Value is null ? 0 : 1) + (User?.Value is null ? 0 : 1)
        + (Payment?.Value is null ? 0 : 1) + (HourFrom?.Value is null && HourTo?.Value is null ? 0 : 1);

    /// <summary>
    /// Example: with ShowMore false, an area selected and HourTo set to 18, the count of 2 is
    /// passed to the label text.
    /// </summary>
    public string MoreText => ShowMore ? "Filtreleri gizle" : ExecReportTexts.ExtraActive(ExtraCount);
    /// <summary>
    /// A null selection counts as Auto.
    /// </summary>
    private ChartGranularity GranularityValue => Granularity?.Value ?? ChartGranularity.Auto;

    /// <summary>Otomatik ise aralıktan türetilen gerçek seçim (etiket için).</summary>
    public ChartGranularity EffectiveGranularity =>
        ReportPeriods.Effective(GranularityValue, DateOnly.FromDateTime(From), DateOnly.FromDateTime(To));

    /// <summary>
    /// Gets both the chosen and the effective granularity, so an Auto choice can show what it
    /// resolved to.
    /// </summary>
    public string GranularityText => ExecReportTexts.GranularityLabel(GranularityValue, EffectiveGranularity);

    // ─── Tarih aralığı ──────────────────────────────────────────────────────

    [RelayCommand]
    private void SelectPreset(ReportPreset preset)
    {
        // The internal call suppresses notifications; Raise then sends one Changed for the whole
        // preset switch.
        SelectPresetInternal(preset);
        Raise();
    }

    /// <summary>
    /// Also used by Initialize. Because it restores the saved flag, calling it while already
    /// suppressed keeps that state.
    /// </summary>
    private void SelectPresetInternal(ReportPreset preset)
    {
        // Without suppression, setting From and To would reach DatesEdited, which would detect a
        // preset and overwrite the one being set.
        var saved = _suppress; _suppress = true;          // Preset ← From/To döngüsünü keser
        var (a, b) = ReportPeriods.Resolve(preset, Today);
        From = a.ToDateTime(TimeOnly.MinValue);
        To = b.ToDateTime(TimeOnly.MinValue);
        Preset = preset;
        // Exactly one chip ends up selected, the one whose preset matches.
        foreach (var p in Presets) p.IsSelected = p.Preset == preset;
        _suppress = saved;
    }

    /// <summary>
    /// Tarih elle seçilince: aralığı bir ön ayara oturtmayı dene; tutmuyorsa
    /// Özel'e geç. 1–31 Temmuz yazan kişi "Bu ay" görmemeli.
    /// </summary>
    private void DatesEdited()
    {
        // Detect picks a preset from the edited range and Today; the preset summary above says an
        // unmatched range becomes Custom.
        Preset = ReportPeriods.Detect(DateOnly.FromDateTime(From), DateOnly.FromDateTime(To), Today);
        foreach (var p in Presets) p.IsSelected = p.Preset == Preset;
        Raise();
    }

    /// <summary>
    /// PeriodLabel is computed from Preset, so it has to be announced here.
    /// </summary>
    partial void OnPresetChanged(ReportPreset value) => OnPropertyChanged(nameof(PeriodLabel));

    /// <summary>
    /// If the new start is after the end, the end is pulled up to it. Example: From set to the 10th
    /// while To is the 5th makes To the 10th. The inner change is suppressed so preset detection
    /// runs once.
    /// </summary>
    partial void OnFromChanged(DateTime value)
    {
        if (_suppress) return;
        if (To < value)
        {
            _suppress = true;
            To = value;
            _suppress = false;
        }
        DatesEdited();
    }

    /// <summary>
    /// Mirror of the From hook: an end set before the start pulls the start back to it.
    /// </summary>
    partial void OnToChanged(DateTime value)
    {
        if (_suppress) return;
        if (value < From)
        {
            // The flag is set back to false here rather than to its earlier value; this is safe
            // only because the early return has already ruled out the suppressed case.
            _suppress = true;
            From = value;
            _suppress = false;
        }
        DatesEdited();
    }

    /// <summary>
    /// A single-day range shows one date; otherwise both ends are shown in dd.MM.yyyy format.
    /// </summary>
    public string RangeText
    {
        get
        {
            var fromDate = DateOnly.FromDateTime(From);
            var toDate = DateOnly.FromDateTime(To);
            return fromDate == toDate ? fromDate.ToString("dd.MM.yyyy")
                : $"{fromDate:dd.MM.yyyy} – {toDate:dd.MM.yyyy}";
        }
    }

    // ─── Ek filtreler ───────────────────────────────────────────────────────

    [RelayCommand]
    private void ToggleMore() => ShowMore = !ShowMore;

    /// <summary>
    /// Resets every extra filter to its first entry, the null "all" choice, while suppressed, then
    /// fires a single Raise.
    /// </summary>
    [RelayCommand]
    private void ClearExtra()
    {
        _suppress = true;
        Area = Find(Areas, null);
        Category = Find(Categories, null);
        User = Find(Users, null);
        Payment = PaymentChoices[0];
        HourFrom = HourFromChoices[0];
        HourTo = HourToChoices[0];
        _suppress = false;
        Raise();
    }

    /// <summary>
    /// A null selection is swapped back to the previous entry, or to the first when there was none,
    /// without notifying. Only real choices raise.
    /// </summary>
    partial void OnGranularityChanged(ExecChoice<ChartGranularity>? oldValue, ExecChoice<ChartGranularity> newValue)
    {
        if (newValue is null)
        {
            Quietly(() => Granularity = oldValue ?? GranularityChoices[0]);
            return;
        }
        Raise();
    }

    /// <summary>
    /// The area, category and user hooks restore through Find, so a previous value that is no
    /// longer in the list ends up as the list's first entry.
    /// </summary>
    partial void OnAreaChanged(ExecChoice<Guid?>? oldValue, ExecChoice<Guid?> newValue)
    {
        if (newValue is null)
        {
            Quietly(() => Area = Find(Areas, oldValue?.Value));
            return;
        }
        Raise();
    }

    partial void OnCategoryChanged(ExecChoice<Guid?>? oldValue, ExecChoice<Guid?> newValue)
    {
        if (newValue is null)
        {
            Quietly(() => Category = Find(Categories, oldValue?.Value));
            return;
        }
        Raise();
    }

    partial void OnUserChanged(ExecChoice<Guid?>? oldValue, ExecChoice<Guid?> newValue)
    {
        if (newValue is null)
        {
            Quietly(() => User = Find(Users, oldValue?.Value));
            return;
        }
        Raise();
    }

    /// <summary>
    /// The payment and hour hooks restore the previous entry object as it is, falling back to index
    /// 0.
    /// </summary>
    partial void OnPaymentChanged(ExecChoice<PaymentType?>? oldValue, ExecChoice<PaymentType?> newValue)
    {
        if (newValue is null)
        {
            Quietly(() => Payment = oldValue ?? PaymentChoices[0]);
            return;
        }
        Raise();
    }

    partial void OnHourFromChanged(ExecChoice<int?>? oldValue, ExecChoice<int?> newValue)
    {
        if (newValue is null)
        {
            Quietly(() => HourFrom = oldValue ?? HourFromChoices[0]);
            return;
        }
        Raise();
    }

    partial void OnHourToChanged(ExecChoice<int?>? oldValue, ExecChoice<int?> newValue)
    {
        if (newValue is null)
        {
            Quietly(() => HourTo = oldValue ?? HourToChoices[0]);
            return;
        }
        Raise();
    }

    /// <summary>
    /// Both computed properties depend on ShowMore and are not raised anywhere else when it
    /// changes.
    /// </summary>
    partial void OnShowMoreChanged(bool value)
    {
        OnPropertyChanged(nameof(MoreVisible));
        OnPropertyChanged(nameof(MoreText));
    }

    /// <summary>
    /// The badge and the visibility both drop to off when a tab takes no extra filters, even if
    /// filters are still set.
    /// </summary>
    partial void OnSupportsExtraFiltersChanged(bool value)
    {
        OnPropertyChanged(nameof(MoreVisible));
        OnPropertyChanged(nameof(FilterBadge));
        OnPropertyChanged(nameof(HasFilterBadge));
    }

    // ─── Karşılaştırma: aç/kapa ayrı, kıyas yönü ayrı. ──────────────────────

    [RelayCommand]
    private void SetCompareMode(ComparisonMode mode)
    {
        // Turning compare on and setting the mode would each call Raise; suppression merges them
        // into the one call below.
        _suppress = true;
        CompareEnabled = true;
        CompareMode = mode;
        _suppress = false;
        Raise();
    }

    /// <summary>
    /// Turning comparison on or off changes the resulting filter, so it always raises.
    /// </summary>
    partial void OnCompareEnabledChanged(bool value) => Raise();

    /// <summary>
    /// A mode change while comparison is off leaves Current unchanged, since Compare is then None,
    /// so no event goes out.
    /// </summary>
    partial void OnCompareModeChanged(ComparisonMode value)
    {
        if (CompareEnabled) Raise();
    }

    /// <summary>
    /// Both texts read SupportsCompare; the rest of the derived set does not.
    /// </summary>
    partial void OnSupportsCompareChanged(bool value)
    {
        OnPropertyChanged(nameof(CompareText));
        OnPropertyChanged(nameof(CompareLabel));
    }

    /// <summary>Karşılaştırma zaman aralığında iştir; çizgi kırılımında değil.</summary>
    public string CompareText
    {
        // Falls back to "comparison off" when ReportPeriods.Comparison returns no range for the
        // current dates and mode.
        get
        {
            if (!SupportsCompare) return "Bu raporda karşılaştırma yok";
            if (!CompareEnabled) return "Karşılaştırma kapalı";
            var cmp = ReportPeriods.Comparison(DateOnly.FromDateTime(From), DateOnly.FromDateTime(To), CompareMode);
            return cmp is null ? "Karşılaştırma kapalı"
                : $"{ReportPeriods.ComparisonName(CompareMode)}: {cmp.Value.Item1:dd.MM.yyyy} – {cmp.Value.Item2:dd.MM.yyyy}";
        }
    }

    // ─── Filtreyi üret ──────────────────────────────────────────────────────

    public ExecReportFilter Current => new()
    {
        From = DateOnly.FromDateTime(From),
        To = DateOnly.FromDateTime(To),
        Compare = CompareEnabled ? CompareMode : ComparisonMode.None,
        Granularity = GranularityValue,
        AreaId = Area?.Value,
        CategoryId = Category?.Value,
        UserId = User?.Value,
        PaymentType = Payment?.Value,
        FromHour = HourFrom?.Value,
        ToHour = HourTo?.Value,
    };

    /// <summary>
    /// Sekmenin gerçekten işlediği filtre: sekmenin desteklemediği ölçütler
    /// temizlenir. Karşılaştırma zaman aralığında iştir, çizgi kırılımında
    /// değil — ikisi ayrı alanlardır.
    /// </summary>
    public ExecReportFilter For(IExecReportTab tab)
    {
        // Current builds a new record on each read, and the with-expressions below make further
        // copies, so the bar's own state is never changed.
        var f = Current;
        // Each criterion the tab does not support is reset to its neutral value: None for compare,
        // Auto for granularity, null for every extra filter.
        if (!tab.SupportsCompare) f = f with { Compare = ComparisonMode.None };
        if (!tab.SupportsGranularity) f = f with { Granularity = ChartGranularity.Auto };
        if (!tab.SupportsExtraFilters)
            f = f with { AreaId = null, CategoryId = null, UserId = null, PaymentType = null, FromHour = null, ToHour = null };
        return f;
    }

    /// <summary>
    /// Lists every computed property that depends on the filter state, so bindings re-read them.
    /// Any new derived property has to be added here to refresh.
    /// </summary>
    private void RaiseDerived()
    {
        OnPropertyChanged(nameof(ExtraCount));
        OnPropertyChanged(nameof(MoreText));
        OnPropertyChanged(nameof(EffectiveGranularity));
        OnPropertyChanged(nameof(GranularityText));
        OnPropertyChanged(nameof(RangeText));
        OnPropertyChanged(nameof(CompareText));
        OnPropertyChanged(nameof(PeriodLabel));
        OnPropertyChanged(nameof(CompareLabel));
        OnPropertyChanged(nameof(FilterBadge));
        OnPropertyChanged(nameof(HasFilterBadge));
    }

    /// <summary>
    /// The single gate for user-driven changes: nothing happens while suppressed; otherwise labels
    /// refresh first and then listeners get Changed.
    /// </summary>
    private void Raise()
    {
        if (_suppress) return;
        RaiseDerived();
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
