/*
 * Drives the reports page: it loads one report tab at a time from the API for the chosen date
 * range, turns an end-of-day statement into display rows, keeps a live cash band, and runs fiscal
 * cancel, partial return and reopen flows on closed orders. On navigation it first refreshes the
 * live band, which records the business day the server reports. It then moves the date window to
 * follow that day, and finally loads the selected tab unless an optional executive host hides the
 * classic tabs. Product-tab filter properties reload the report from their change handlers, and
 * two flags suppress those reloads while defaults or presets are being assigned. A partial return
 * whose outcome is unknown is kept per order with its idempotency token, so the next attempt
 * resends the identical request.
 */
using System.Collections.Generic;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// Reports shell and the operational report pages.
/// </summary>
public sealed partial class ReportsViewModel : PageViewModel
{
    /// <summary>
    /// Optional license state. Only ShowTrialWatermark reads it; when it is null, only the report's
    /// own trial flag can show the watermark.
    /// </summary>
    private readonly Services.ILicenseState? _license;

    /// <summary>
    /// Both collaborators are optional. Without an executive host, the classic tabs are always
    /// visible and load on navigation as usual.
    /// </summary>
    public ReportsViewModel(PageContext ctx, Services.ILicenseState? license = null,
        Reports.ExecReportsHostViewModel? exec = null) : base(ctx)
    {
        // The license is stored as given. A null license simply leaves the license side of the
        // trial watermark false.
        _license = license;
        // Exec is set before the subscription so the bindings and IsClassicVisible see the host
        // from construction onward.
        Exec = exec;
        // The handler is attached only when a host exists. It captures this exec instance, not the
        // property.
        if (exec is not null)
            exec.PropertyChanged += (_, e) =>
            {
                // Only a change of ShowClassic matters here; every other host property change is
                // ignored.
                if (e.PropertyName != nameof(Reports.ExecReportsHostViewModel.ShowClassic)) return;
                // IsClassicVisible is computed, so its change has to be raised by hand for
                // bindings to re-read it.
                OnPropertyChanged(nameof(IsClassicVisible));
                // Navigation skips the tab load while the classic tabs are hidden. Revealing them
                // therefore starts that load now, without awaiting it.
                if (exec.ShowClassic) _ = LoadAsync();
            };
    }

    /// <summary>Exec rapor host'u; yoksa klasik sekmeler tam sayfa (eski davranış).</summary>
    public Reports.ExecReportsHostViewModel? Exec { get; }
    /// <summary>
    /// Lets the view switch between host layout and plain full-page tabs without testing Exec for
    /// null itself.
    /// </summary>
    public bool HasExec => Exec is not null;
    /// <summary>Klasik (teknik) sekmeler yalnız yönetici kapılarından sonra çizilir.</summary>
    public bool IsClassicVisible => Exec is null || Exec.ShowClassic;

    /// <summary>Rapor deneme dönemine aitse ya da lisans denemedeyse filigran gösterilir.</summary>
    public bool ShowTrialWatermark => EndOfDay?.IsTrialPeriod == true || _license?.IsTrial == true;

    /// <summary>
    /// Null when no report is loaded or no trial sale was excluded. For example, 3 excluded sales
    /// totalling 150 read "...: 3 adisyon, " plus 150 formatted in the report currency.
    /// </summary>
    public string? ExcludedTrialText => EndOfDay is { ExcludedTrialSaleCount: > 0 } r
        ? $"Deneme dönemi satışları rapora katılmadı: {r.ExcludedTrialSaleCount} adisyon, "
            + $"{Money.Format(r.ExcludedTrialSaleTotal, r.Currency)} (mali değil)" : null;

    /// <summary>Sayaç başı dolumlar: yalnız bilgi, ciroyu değiştirmez.</summary>
    public bool HasTopUps => EndOfDay?.CounterTopUps is not null;
    /// <summary>Çözülmemiş dolumların sayısı; yoksa null.</summary>
    public string? TopUpUnresolvedText
        => EndOfDay?.CounterTopUps is { UnresolvedCount: > 0 } t
            ? string.Format(Strings.Rpt_TopUpUnresolved, t.UnresolvedCount)
            : null;
    /// <summary>
    /// Derived from the text itself, so the flag and the message can never disagree.
    /// </summary>
    public bool HasTopUpUnresolved => TopUpUnresolvedText is not null;

    /// <summary>
    /// Page title shown by the shell, taken from the localized resources.
    /// </summary>
    public override string Title => Strings.Reports_Title;

    /// <summary>Raporun varsayılan tarihi = işletmenin bugünü, sistem saatinin değil.
    /// Sunucudan henüz okunmadıysa sistem tarihi yedek olarak kullanılır.</summary>
    internal DateTime BusinessToday
        => _businessToday is { } d ? d.ToDateTime(TimeOnly.MinValue) : DateTime.Today;

    /// <summary>İş günü ilerleyince önceki güne bağlı pencere de birlikte ilerler; elle seçilmiş
    /// başka bir aralık dokunulmadan kalır.</summary>
    internal void FollowBusinessToday(DateTime before)
    {
        // Callers capture `before` ahead of the live refresh. After the refresh this value may
        // already be the server's newer business day.
        var today = BusinessToday;
        // Only the calendar date is compared, so a time component in `before` never counts as a
        // day change.
        if (today == before.Date) return;                         // gün ilerlemedi → dokunma
        // A named preset is recomputed for the new day. If Range yields no mapping for it, the
        // code falls through to the single-day rule below.
        if (ProductPreset.Value != ProductSalesPreset.Custom
            && ProductSalesTexts.Range(ProductPreset.Value, today) is { } mapped)
        {
            // Seçili hazır aralık yeni güne göre yeniden hesaplanır.
            _applyingPreset = true;
            try
            {
                // Setting From alone would run MarkCustomRange against a half-updated window and
                // flip the preset to Custom. The flag set above prevents that.
                From = mapped.From;
                // To is assigned inside the same guarded block so both ends change before any
                // range check runs.
                To = mapped.To;
            }
            finally { _applyingPreset = false; }
            // A preset window was re-based, so the single-day rule must not run as well.
            return;
        }
        // Custom ranges move only when they were exactly the old single day. For example,
        // 10th–10th becomes 11th–11th, while 9th–10th stays as chosen.
        if (From.Date == before.Date && To.Date == before.Date)
        {
            // The same guard is needed here, because assigning From and To would otherwise
            // re-evaluate the preset against a moving window.
            _applyingPreset = true;
            // Chained assignment sets To first and then From, each through its generated property
            // setter.
            try { From = To = today; }                            // yalnız TAM o günlüktü → bugüne sar
            finally { _applyingPreset = false; }
        }
    }

    /// <summary>Closed orders of a statement list are displayed newest first regardless
    /// of the sequence the server returned them in.</summary>
    internal static IReadOnlyList<OrderSummaryDto> NewestClosedFirst(
        IEnumerable<OrderSummaryDto> orders)
        => orders.OrderByDescending(o => o.ClosedAt ?? o.OpenedAt)
            .ThenByDescending(o => o.BusinessDate).ThenByDescending(o => o.OrderNo).ToList();

    /// <summary>
    /// Gates the reopen command. It uses CanAttempt rather than Has, unlike CanView below.
    /// </summary>
    public bool CanReopen => Ctx.Session.CanAttempt(Permission.ReopenOrder);
    /// <summary>
    /// CanView gates both LoadAsync and RefreshLiveAsync, so a user without report permission
    /// triggers no report calls at all.
    /// </summary>
    public bool CanView => Ctx.Session.Has(Permission.ViewReports);

    /// <summary>
    /// The order is required. The live refresh stores the server's business day, the window then
    /// follows it, and only then is the tab loaded with the corrected dates.
    /// </summary>
    public override async Task OnNavigatedToAsync()
    {
        // Captured before the refresh so FollowBusinessToday can tell whether the business day
        // moved on.
        var before = BusinessToday;
        // Failures of the live call are caught inside RefreshLiveAsync, so navigation continues
        // even when the band cannot be read.
        await RefreshLiveAsync();
        // Runs after the refresh, so BusinessToday already reflects the report just fetched.
        FollowBusinessToday(before);
        if (Exec is not null)
        {
            // The executive host gets its own navigation step before the classic tabs are
            // considered.
            await Exec.OnNavigatedToAsync();
            if (!IsClassicVisible) return;   // yönetici kapıları: sıcak yol klasik rapor sekmelerini çekmez
        }
        // Reached when there is no host or the host shows classic tabs. LoadAsync repeats its own
        // visibility and permission check.
        await LoadAsync();
    }

    /// <summary>
    /// The host is notified first, then the base class runs its own leave handling.
    /// </summary>
    public override void OnNavigatedFrom() { Exec?.OnNavigatedFrom(); base.OnNavigatedFrom(); }

    /// <summary>
    /// The default tab is the end-of-day statement. Any later change starts a load through
    /// OnTabChanged.
    /// </summary>
    [ObservableProperty] private ReportTab _tab = ReportTab.EndOfDay;
    /// <summary>
    /// Starts at the system date. FollowBusinessToday replaces it once the server's business day is
    /// known.
    /// </summary>
    [ObservableProperty] private DateTime _from = DateTime.Today;
    /// <summary>
    /// Starts on the same day as From, giving a one-day window by default.
    /// </summary>
    [ObservableProperty] private DateTime _to = DateTime.Today;
    /// <summary>
    /// Null until ApplyLive has read a report. Until then BusinessToday falls back to the system
    /// date.
    /// </summary>
    private DateOnly? _businessToday;

    /// <summary>
    /// Every tab switch starts a load without awaiting it. The load reads Tab when it runs, so it
    /// always serves the tab just selected.
    /// </summary>
    partial void OnTabChanged(ReportTab value) => _ = LoadAsync();

    [RelayCommand]
    private void SelectTab(ReportTab tab) => Tab = tab;

    [RelayCommand]
    private void Today()
    {
        // Switching the preset runs OnProductPresetChanged, which sets From and To from the first
        // preset's range.
        if (ProductPreset.Value != ProductSalesPreset.Today)
        {
            ProductPreset = ProductPresets[0];
            // On the Products tab the preset handler has already started the single load, so
            // returning here avoids a second one.
            if (Tab == ReportTab.Products) return;
        }
        // On the other tabs the window is set to the business day directly. An unknown business
        // day falls back to the system date.
        From = To = BusinessToday;
        // An explicit load is needed because From and To changes do not load on their own.
        _ = LoadAsync();
    }

    /// <summary>Loads the selected tab for the chosen date range.</summary>
    [RelayCommand]
    private Task LoadAsync()
    {
        // Hidden classic tabs or a missing permission make this a no-op that completes
        // immediately.
        if (!CanView || !IsClassicVisible) return Task.CompletedTask;   // exec: ön frekans klasik raporu çekmesin
        // An inverted window is clamped, so From 12th with To 10th becomes 12th–12th. Setting To
        // here also runs MarkCustomRange.
        if (To < From) To = From;
        // Only the dates go to the API; any time of day on the pickers is dropped.
        var from = DateOnly.FromDateTime(From);
        var to = DateOnly.FromDateTime(To);
        // The loader is wrapped in RunAsync, which supplies the cancellation token to every API
        // call below.
        return RunAsync(async ct =>
        {
            switch (Tab)
            {
                // End of day and voids/comps share one statement. ApplyEndOfDay fills the rows for
                // both tabs at once.
                case ReportTab.EndOfDay:
                case ReportTab.VoidsAndComps:
                    // This statement is queried for the From day only; To is ignored on these
                    // tabs.
                    var report = await Ctx.Api.GetEndOfDayReportAsync(from, ct);
                    ApplyEndOfDay(report);
                    break;

                case ReportTab.Products:
                    // The products tab is the only tab that also loads filter lists, and it uses
                    // the full From–To range.
                    await LoadProductSalesAsync(from, to, ct);
                    break;

                // Closed orders are listed for the From business day only, with one page of at
                // most 200 requested.
                case ReportTab.ClosedOrders:
                    // The report page presents the newest processed orders first.
                    var closed = await Ctx.Api.GetOrdersAsync(new OrderQuery
                    {
                        Status = OrderStatus.Closed,
                        BusinessDate = from,
                        PageSize = 200
                    }, ct);
                    // Sorted on the client so the server's order does not matter. The sort key is
                    // close time, or open time when the order has no close time.
                    ClosedOrders = NewestClosedFirst(closed.Items);
                    // The count and amount are computed from the loaded page itself, and the
                    // currency is fixed to TRY here.
                    TotalsText = string.Format(Strings.Reports_UserTotals,
                        ClosedOrders.Count, Money.Format(ClosedOrders.Sum(o => o.TotalAmount), "TRY"));
                    break;

                // The per-user tab is the other tab that honours the whole From–To range.
                case ReportTab.Users:
                    // Lines are shown as returned; only the totals line below is derived from
                    // them.
                    var user = await Ctx.Api.GetUserSalesAsync(from, to, ct);
                    UserLines = user.Lines;
                    // The order count and amount are summed over the user lines. For example,
                    // lines of 4 and 6 orders show 10.
                    TotalsText = string.Format(Strings.Reports_UserTotals,
                        user.Lines.Sum(l => l.OrderCount), Money.Format(user.Lines.Sum(l => l.Amount), "TRY"));
                    break;
            }
        });
    }

    /// <summary>Statement totals first, then the rows that explain them. Exposed separately from
    /// <see cref="LoadAsync"/> so the arithmetic can be checked without a database.</summary>
    internal void ApplyEndOfDay(EndOfDayReportDto r)
    {
        // EndOfDay is set before the rows are built. Its change handler refreshes the trial and
        // top-up properties that depend on it.
        EndOfDay = r;
        // Every amount on the statement is formatted with the report's own currency, not a fixed
        // one.
        string M(decimal v) => Money.Format(v, r.Currency);
        // Row order here is the display order. The sale count shows ClosedOrderCount when
        // SaleCount is zero, and the split-bill note is appended only when SaleCount exceeds it;
        // 12 sales from 10 orders show 12 with the note.
        SummaryRows =
        [
            new(Strings.Rpt_Status, r.IsDayClosed ? Strings.Rpt_DayClosed : Strings.Rpt_DayOpen),
            new(Strings.Rpt_GrossSales, M(r.GrossSales)),
            new(Strings.Rpt_LineDiscounts, M(r.LineDiscountTotal)),
            new(Strings.Rpt_OrderDiscounts, M(r.OrderDiscountTotal)),
            new(Strings.Rpt_Comps, M(r.CompTotal), string.Format(Strings.Rpt_Count, r.CompCount)),
            new(Strings.Rpt_ServiceCharge, M(r.ServiceChargeTotal)),
            new(Strings.Rpt_NetSales, M(r.NetSales)),
            new(Strings.Rpt_Tax, M(r.TaxTotal)),
            new(Strings.Rpt_NetExTax, M(r.NetSalesExcludingTax)),
            // Satış adedi; hesabı bölünmüş adisyonun her parçası ayrı sayılır.
            new("Satış (fiş)",
                (r.SaleCount > 0 ? r.SaleCount : r.ClosedOrderCount).ToString(Money.Turkish),
                string.Format(Money.Turkish, "ortalama satış {0}", M(r.AverageTicket))
                + (r.SaleCount > r.ClosedOrderCount
                    ? " · hesabı bölünmüş adisyonun her parçası ayrı satış; Pavo'daki "
                      + "geçerli satışlarla aynı (iptal edilenler ve fiş kesilmeyen 0 TL adisyonlar "
                      + "sayılmaz)"
                    : string.Empty)),
            new(Strings.Rpt_ClosedOrders, r.ClosedOrderCount.ToString(Money.Turkish)),
            new(Strings.Rpt_OpenOrders, r.OpenOrderCount.ToString(Money.Turkish), M(r.OpenOrdersTotal)),
            new(Strings.Rpt_Cancelled, r.CancelledOrderCount.ToString(Money.Turkish)),
            new(Strings.Rpt_Voids, M(r.VoidedTotal),
                string.Format(Strings.Rpt_Count, r.VoidedLineCount)),
            new(Strings.Rpt_Guests, r.GuestCount.ToString(Money.Turkish)),
            new(Strings.Rpt_FiscalReceipts, r.FiscalReceiptCount.ToString(Money.Turkish),
                r.SplitReceiptOrderCount > 0
                    ? string.Format(Money.Turkish, "{0} adisyon parçalı ödendi (her parça ayrı fiş)",
                        r.SplitReceiptOrderCount) : null),
        ];
        // Optional rows are appended by rebuilding the list with a spread. Each assignment
        // replaces SummaryRows and raises its change again.
        if (r.UnsentCollectionOrderCount > 0)
            SummaryRows = [.. SummaryRows, new ReportRow(
                "Fişi kesilmemiş tahsilat (Pavo'ya gönderilmedi)", M(r.UnsentCollectionTotal),
                string.Format(Money.Turkish,
                    "{0} açık adisyon: ödemesi alınmış, fişi kesilmemiş; adisyonu kapatın",
                    r.UnsentCollectionOrderCount))];
        // Kısmi iadeler yalnız kayıtlı bir iade varsa gösterilir.
        if (r.PartialReturnSummary is { Count: > 0 } partial)
        {
            // The pre-return sales row appears only when the return total is positive. It is
            // placed ahead of the partial-return row.
            if (r.ReturnTotal > 0)
                SummaryRows = [.. SummaryRows, new ReportRow(
                    "İade öncesi satış", M(r.SalesBeforeReturns))];
            // The card part of the partial returns combines card and meal-card amounts. For
            // example, 30 card and 20 meal card show 50.
            SummaryRows = [.. SummaryRows, new ReportRow(
                "Kısmi iadeler", M(partial.Amount),
                string.Format(Money.Turkish, "{0} adet · nakit {1} · kart {2}", partial.Count,
                    M(partial.Cash), M(partial.Card + partial.MealCard)))];
        }
        // Receipts with no fiscal value are only counted, and only when at least one exists.
        if (r.NonFiscalReceiptCount > 0)
            SummaryRows = [.. SummaryRows, new ReportRow(
                "Bilgi/eğitim fişi (mali değeri yok)",
                r.NonFiscalReceiptCount.ToString(Money.Turkish))];

        // Aktarılmamış ön siparişler ciroda yok; tahmini tutarları ayrı satırda gösterilir.
        if (r.UntransferredPreOrders is { Count: > 0 } pending)
            SummaryRows = [.. SummaryRows, new ReportRow(
                "Aktarılmamış ön sipariş",
                M(pending.Sum(p => p.EstimatedTotal)),
                string.Format(Strings.Rpt_Count, pending.Count))];

        // Hesaba eklenmeyen ön siparişler: toplam satırı, ardından her kayıt nedeni, onaylayanı ve
        // mutfağa gidip gitmediğiyle.
        if (r.DismissedPreOrders is { Count: > 0 } dismissed)
            SummaryRows = [.. SummaryRows, .. new[]{ new ReportRow(
                "Hesaba eklenmeyen ön sipariş", M(dismissed.Sum(p => p.EstimatedTotal)),
                string.Format(Strings.Rpt_Count, dismissed.Count)) }, .. dismissed.Select(p => new ReportRow(
                    "   " + ((p.TableName is { Length: > 0 } table) ? table + " · " + p.CustomerName : p.CustomerName),
                    M(p.EstimatedTotal),
                    string.Format(Money.Turkish, "Neden: {0} · onay: {1} · {2}", p.Reason ?? "-", p.ApprovedBy ?? "-",
                        p.WasSentToKitchen ? "mutfağa gitti" : "mutfağa gitmedi")))];

        // A meal-card payment is labelled with its type and brand. The note that cash excludes
        // float and cash-outs is added only to the plain cash row.
        PaymentRows = r.ByPaymentType.Select(p =>
            new ReportRow(
                p.MealCardType is { } brand
                    ? DisplayNames.Of(p.Type) + " · " + DisplayNames.Of(brand)
                    : DisplayNames.Of(p.Type),
                M(p.Amount),
                string.Format(Strings.Rpt_Count, p.Count)
                    + (p.Type == PaymentType.Cash && p.MealCardType is null
                        ? " · Yalnız nakit satış. Açılış parası ve kasa çıkışları dahil değil."
                        : string.Empty))).ToList();

        // Counter top-ups are reporting-only: they are not sales and are not added to revenue,
        // tax, payment or comp totals. Empty when the report carries no top-up summary.
        var topUps = r.CounterTopUps;
        // With no top-up summary the rows become an empty list rather than null. The voided row
        // adds voided cash and voided card together.
        TopUpRows = topUps is null ? [] :
        [
            new(Strings.Rpt_TopUpCount, topUps.Count.ToString(Money.Turkish)),
            new(Strings.Rpt_TopUpCash, M(topUps.Cash)),
            new(Strings.Rpt_TopUpCard, M(topUps.Card)),
            new(Strings.Rpt_TopUpVoided, M(topUps.VoidedCash + topUps.VoidedCard),
                string.Format(Strings.Rpt_Count, topUps.VoidCount)),
            new(Strings.Rpt_TopUpNetCash, M(topUps.NetCash)),
            new(Strings.Rpt_TopUpNetCard, M(topUps.NetCard)),
        ];

        // The rate uses the format "0.##", so 10.00 renders as "KDV %10" and trailing zeros are
        // dropped.
        TaxRows = r.ByTaxRate.Select(t =>
            new ReportRow($"KDV %{t.RatePercent:0.##}", M(t.TaxAmount),
                string.Format(Strings.Rpt_TaxDetail, M(t.NetAmount), M(t.GrossAmount)))).ToList();

        // Voided lines are bound as delivered for the voids and comps tab.
        VoidLines = r.Voids;
        // Comp lines come from product sales with a positive comp quantity, so products with no
        // comps are left out.
        CompLines = r.ProductSales.Where(p => p.CompQuantity > 0).ToList();
        // The totals line uses the statement's business date in dd.MM.yyyy form, not the From
        // picker.
        TotalsText = string.Format(Strings.Reports_EodTotals,
            r.BusinessDate.ToString("dd.MM.yyyy", Money.Turkish), M(r.NetSales));
    }

    /// <summary>
    /// All row lists start empty rather than null, so bindings and the sums in LoadAsync never meet
    /// a null list.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ReportRow> _summaryRows = [];
    [ObservableProperty] private IReadOnlyList<ReportRow> _paymentRows = [];
    [ObservableProperty] private IReadOnlyList<ReportRow> _taxRows = [];
    /// <summary>Reporting-only counter top-up lines, rendered on the EOD panel after payment totals.</summary>
    [ObservableProperty] private IReadOnlyList<ReportRow> _topUpRows = [];
    /// <summary>
    /// Filled only by the products loader. ProductReport keeps the full report for the cross-tab
    /// and the CSV export.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ProductSalesLineDto> _productLines = [];
    [ObservableProperty] private IReadOnlyList<UserSalesLineDto> _userLines = [];
    [ObservableProperty] private IReadOnlyList<VoidLineDto> _voidLines = [];
    [ObservableProperty] private IReadOnlyList<ProductSalesLineDto> _compLines = [];
    /// <summary>
    /// The single-receipt cancel looks up its order in this list, so it must hold the currently
    /// displayed orders.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<OrderSummaryDto> _closedOrders = [];
    /// <summary>
    /// Shared by all tabs. Whichever load finishes last leaves its totals text here.
    /// </summary>
    [ObservableProperty] private string? _totalsText;

    /// <summary>Son yüklenen gün sonu raporu.</summary>
    [ObservableProperty] private EndOfDayReportDto? _endOfDay;

    /// <summary>
    /// These computed properties read EndOfDay. Without these notifications the bindings would keep
    /// showing the previous report's values.
    /// </summary>
    partial void OnEndOfDayChanged(EndOfDayReportDto? value)
    {
        OnPropertyChanged(nameof(ShowTrialWatermark));
        OnPropertyChanged(nameof(ExcludedTrialText));
        OnPropertyChanged(nameof(HasTopUps));
        OnPropertyChanged(nameof(TopUpUnresolvedText));
        OnPropertyChanged(nameof(HasTopUpUnresolved));
    }

    // ---- live cash position ---------------------------------------------- //
    [ObservableProperty] private string? _liveCash;
    /// <summary>
    /// The live band fields hold preformatted text. A failed refresh sets them all to "-".
    /// </summary>
    [ObservableProperty] private string? _liveCard;
    [ObservableProperty] private string? _liveOther;
    [ObservableProperty] private string? _liveTotal;
    [ObservableProperty] private string? _liveOpen;
    /// <summary>
    /// Null when the server reports no earlier day still open. Otherwise it names that day.
    /// </summary>
    [ObservableProperty] private string? _liveWarning;

    /// <summary>
    /// Until the filter lists have loaded once, ReloadProducts ignores filter changes; the defaults
    /// are assigned at the end of that load.
    /// </summary>
    private bool _productFiltersLoaded;
    /// <summary>Katalog + personel süzgeçlerinin süren ilk yüklemesi; iki kez paralel açılmaz.</summary>
    private Task? _productFiltersTask;

    /// <summary>
    /// Refreshes the live band and, through ApplyLive, the business day used for all default dates.
    /// </summary>
    [RelayCommand]
    private async Task RefreshLiveAsync()
    {
        // Returns without touching the band when reports may not be viewed.
        if (!CanView) return;
        try
        {
            // Uses the page token directly instead of RunAsync, so this call is made outside the
            // RunAsync wrapper.
            var r = await Ctx.Api.GetEndOfDayReportAsync(null, PageToken);   // tarih yok: sunucu kendi iş gününü seçer
            // The statement goes to ApplyLive only, not to the end-of-day tab rows.
            ApplyLive(r);
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TimeoutException or TaskCanceledException)
        {
            // Only the listed API, HTTP, timeout and cancellation failures are turned into this
            // state. Any other exception propagates to the caller.
            LiveCash = LiveCard = LiveOther = LiveTotal = LiveOpen = "-";
            LiveWarning = "Anlık durum okunamadı. Yenile'ye basın.";
        }
    }

    /// <summary>Testable projection of the live cash band.</summary>
    internal void ApplyLive(EndOfDayReportDto r)
    {
        // Formats with the currency of the live report.
        string M(decimal v) => Money.Format(v, r.Currency);
        // İşletmenin bugünü sunucunun raporundan alınır.
        _businessToday = r.BusinessDate;

        // Cash sums every payment row of type Cash, including any row that also carries a
        // meal-card brand.
        decimal cash = r.ByPaymentType.Where(p => p.Type == PaymentType.Cash).Sum(p => p.Amount);
        decimal card = r.ByPaymentType.Where(p => p.Type == PaymentType.CreditCard).Sum(p => p.Amount);
        // The total covers all payment types, which is what lets "other" be derived below.
        decimal all = r.ByPaymentType.Sum(p => p.Amount);

        LiveCash = M(cash);
        LiveCard = M(card);
        // Other is the remainder after cash and card. For example, a total of 1000 with 400 cash
        // and 500 card leaves 100.
        LiveOther = M(all - cash - card);
        LiveTotal = M(all);
        // Shows the open order count and open total as "count · amount".
        LiveOpen = string.Format(Money.Turkish, "{0} · {1}", r.OpenOrderCount, M(r.OpenOrdersTotal));
        // The warning names a pending earlier day, so the band is read as covering only the
        // current day.
        LiveWarning = r.PendingPreviousDay is { } older
            ? string.Format(Money.Turkish,
                "{0:dd.MM.yyyy} günü henüz kapatılmadı; bu band yalnız bugünü gösterir.",
                older.ToDateTime(TimeOnly.MinValue))
            : null;
    }

    /// <summary>
    /// Fiscal cancel is gated by the refund permission, not by a separate cancel permission.
    /// </summary>
    public bool CanFiscalCancel => Ctx.Session.CanAttempt(Permission.RefundPayment);

    /// <summary>
    /// The command methods store their running task here, so callers can await the last fiscal
    /// cancel. It starts completed.
    /// </summary>
    public Task FiscalCancelTask { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Same pattern as above for partial returns.
    /// </summary>
    public Task FiscalReturnTask { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Keyed by order id. An entry is added when a return's outcome is unknown and removed when it
    /// completes or fails with a definite API error.
    /// </summary>
    private readonly Dictionary<Guid, (OrderFiscalReturnRequest Request, IdempotencyToken Token)> _returnInFlight = new();

    /// <summary>
    /// Fiscal cancel of a closed order: picks the receipts to cancel or hands over to the fiscal
    /// cancel dialog.
    /// </summary>
    [RelayCommand]
    private Task FiscalCancelAsync(OrderSummaryDto order) => FiscalCancelTask = FiscalCancelCoreAsync(order);

    /// <summary>When no receipts are picked, the dialog is launched; a completed cancel continues on
    /// the payment screen, otherwise the list is reloaded.</summary>
    private async Task FiscalCancelCoreAsync(OrderSummaryDto order)
    {
        // Only closed orders can be fiscally cancelled. A null order is ignored.
        if (order is null || order.Status != OrderStatus.Closed) return;

        // When the user picks specific receipts, those are cancelled directly and the dialog path
        // is skipped.
        var pick = await FiscalCancelFlow.ChooseReceiptsAsync(Ctx, order.Receipts);
        if (pick is not null) { await CancelReceiptsAsync(order, pick); return; }

        // Filled inside RunAsync. It stays null if preparation produced nothing.
        Dialogs.FiscalCancelLaunch? launch = null;
        // A false result from RunAsync or a null launch stops the flow without opening the dialog.
        if (!await RunAsync(async ct =>
                launch = await FiscalCancelFlow.PrepareAsync(Ctx, order.Id, order.OrderNo, order.TableName, ct)))
            return;
        if (launch is null) return;

        // A non-null result means a cancel completed, and the reopened order continues on the
        // payment screen.
        var cancelled = await Ctx.Dialogs.ShowFiscalCancelAsync(launch);
        if (cancelled is not null)
            await Ctx.Navigator.ToPaymentAsync(cancelled.Order.Id);
        else
            await LoadAsync();   // left the screen: the orders may have changed, re-read them
    }

    /// <summary>
    /// Cancels ONE document of a closed order in the list.
    /// </summary>
    [RelayCommand]
    private Task FiscalCancelReceiptAsync(FiscalReceiptDto? receipt)
        => FiscalCancelTask = FiscalCancelReceiptCoreAsync(receipt);

    private async Task FiscalCancelReceiptCoreAsync(FiscalReceiptDto? receipt)
    {
        // Only a receipt that is not yet cancelled and has a sale key can be cancelled.
        if (receipt is not { IsCancelled: false, SaleKey: not null }) return;
        // The owning order must be in the loaded list. A receipt of an order that is no longer
        // listed does nothing.
        var target = ClosedOrders.FirstOrDefault(o => o.Id == receipt.OrderId);
        if (target is null) return;
        // The single payment id goes through the same sequential cancel as the bulk path, so its
        // result is not summarised.
        await CancelReceiptsAsync(target, [receipt.PaymentId]);
    }

    /// <summary>
    /// Cancels every cancellable document of the order after one confirmation.
    /// </summary>
    [RelayCommand]
    private Task FiscalCancelAllAsync(OrderSummaryDto? order)
        => FiscalCancelTask = FiscalCancelAllCoreAsync(order);

    /// <summary>
    /// Collects all cancellable receipts and asks for one confirmation before cancelling them in
    /// sequence.
    /// </summary>
    private async Task FiscalCancelAllCoreAsync(OrderSummaryDto? order)
    {
        // A null order is ignored.
        if (order is null) return;
        // A null receipt list becomes an empty list, which the count check below then rejects.
        var cancellable = order.Receipts?.Where(r => !r.IsCancelled && r.SaleKey is not null).ToList()
            ?? new List<FiscalReceiptDto>();
        // Returns without asking when nothing is cancellable.
        if (cancellable.Count == 0) return;
        // Declining the single confirmation cancels nothing.
        if (!await FiscalCancelFlow.ConfirmAllAsync(Ctx, cancellable)) return;
        // The same rule as the single-receipt path selects receipts: not cancelled and carrying a
        // sale key.
        await CancelReceiptsAsync(order, cancellable.Select(r => r.PaymentId).ToList());
    }

    /// <summary>Partial return of a fiscally sold closed order.</summary>
    [RelayCommand]
    private Task FiscalReturnAsync(OrderSummaryDto order) => FiscalReturnTask = FiscalReturnCoreAsync(order);

    /// <summary>
    /// True while an order has a return with an unknown outcome waiting to be resent with the same
    /// token.
    /// </summary>
    internal bool HasPendingReturn(Guid orderId) => _returnInFlight.ContainsKey(orderId);

    private async Task FiscalReturnCoreAsync(OrderSummaryDto order)
    {
        // A partial return needs a closed order with a fiscal sale key. Anything else is ignored.
        if (order is null || order.Status != OrderStatus.Closed || order.FiscalSaleKey is null) return;

        // Sonucu bilinmeyen önceki istek aynı anahtarla yeniden gönderilir.
        if (_returnInFlight.TryGetValue(order.Id, out var pending))
        {
            // A pending request is checked before the split and server checks, so a retry always
            // resends the stored request and token unchanged.
            if (!await Ctx.Dialogs.ConfirmAsync("İade",
                    "Bu adisyonun önceki iade isteğinin sonucu bilinmiyor. Aynı istek yeniden gönderilsin mi? "
                    + "Pavo'da kesilmişse ikinci iade yapılmaz, aynı sonuç gelir.",
                    "Aynı iadeyi yeniden gönder", Strings.Common_Cancel, false)) return;
            await SendReturnAsync(order, pending.Request, pending.Token);
            return;
        }

        // Split-receipt orders are refused with a message before any server call is made.
        if (order.IsSplitReceipt)
        {
            await Ctx.Dialogs.ShowMessageAsync("İade",
                "Bölünmüş hesabın parça fişinde kısmi iade yapılamaz; fişi iptal edip yeniden kesin.", true);
            return;
        }

        // RunAsync returning false or a null check result ends the flow silently.
        FiscalReturnCheckDto? check = null;
        if (!await RunAsync(async ct => { check = await Ctx.Api.CheckFiscalReturnAsync(order.Id, ct); }))
            return;
        if (check is null) return;
        // When the server refuses, its block reason is shown, or a default message when it gives
        // none.
        if (!check.Allowed)
        {
            await Ctx.Dialogs.ShowMessageAsync("İade",
                check.BlockReason ?? "Bu adisyonda iade edilebilecek ücretli ürün yok.", true);
            return;
        }

        // Only lines with both a positive remaining quantity and a positive remaining amount can
        // be offered.
        var candidates = check.Lines.Where(l => l.RemainingQuantity > 0 && l.RemainingAmount > 0).ToList();
        // Every line may be fully returned or free, so an allowed check can still leave nothing to
        // offer.
        if (candidates.Count == 0)
        {
            await Ctx.Dialogs.ShowMessageAsync("İade", "Bu adisyonda iade edilebilecek ücretli ürün yok.", false);
            return;
        }

        // One title is used for the chooser and the quantity error messages.
        var title = string.Format(Money.Turkish, "Kısmi iade · adisyon #{0}", order.OrderNo);
        // Each entry pairs a line with its chosen quantity. A line is added at most once.
        var selected = new List<(ReturnableLineDto Line, decimal Quantity)>();
        // Each pass offers the lines not yet chosen, plus a send option once something is
        // selected.
        while (true)
        {
            // Already selected lines are excluded by id, so a chooser index maps straight into
            // this list.
            var remaining = candidates.Where(l => selected.All(s => s.Line.LineId != l.LineId)).ToList();
            var options = remaining.Select(ReturnOptionText).ToList();
            int sendIndex = -1;
            // The send option is appended after the line options, so line indices stay aligned
            // with `remaining`.
            if (selected.Count > 0)
            {
                options.Add(string.Format(Money.Turkish, "İadeyi gönder ({0} satır, {1})",
                    selected.Count, Money.Format(ReturnTotal(selected), "TRY")));
                // Remembers where the send option sits. -1 means no send option this pass.
                sendIndex = options.Count - 1;
            }
            // A safety exit for when there is nothing left to offer at all.
            if (options.Count == 0) break;

            // The highlighted default is the send option when it exists, otherwise the first line.
            var choice = await Ctx.Dialogs.ChooseAsync(title,
                "İade edilecek ürünü seçin. Seçtikçe listeye eklenir; bitince \"İadeyi gönder\"e basın.",
                options, sendIndex >= 0 ? sendIndex : 0);
            // Dismissing the chooser abandons the whole return, including any lines already
            // selected.
            if (choice is not { } index) return;
            // Choosing send leaves the loop with the current selection.
            if (index == sendIndex) break;

            // Any index other than the send index is a line index, because send is always last.
            var line = remaining[index];
            // The default is the full remaining quantity, so a line with 1 or less remaining is
            // taken whole without a prompt.
            var quantity = line.RemainingQuantity;
            // With 3 remaining the prompt allows up to 3. An entry of 2.5 is taken, while 0 or 4
            // shows the prompt as an error and loops back.
            if (line.RemainingQuantity > 1)
            {
                var max = line.RemainingQuantity.ToString("0.###", Money.Turkish);
                var prompt = string.Format(Money.Turkish, "İade miktarı (en çok {0})", max);
                var asked = await Ctx.Dialogs.AskAmountAsync(prompt, line.RemainingQuantity, true);
                // Cancelling the amount prompt returns to the chooser without adding the line.
                if (asked is null) continue;
                if (asked <= 0 || asked > line.RemainingQuantity)
                {
                    await Ctx.Dialogs.ShowMessageAsync(title, prompt, true);
                    continue;
                }
                quantity = asked.Value;
            }
            selected.Add((line, quantity));
            // Once every candidate is selected, there is nothing left to pick and the loop ends.
            if (selected.Count == candidates.Count) break;
        }
        if (selected.Count == 0) return;

        // A non-blank reason is required. Cancelling or leaving it blank stops the return.
        var reason = await Ctx.Dialogs.AskReasonAsync("İade sebebi", PavoTexts.ReturnReasonPresets, true);
        if (string.IsNullOrWhiteSpace(reason)) return;

        // Prefilled with the first receipt's document number so the common case needs no typing.
        var proof = await Ctx.Dialogs.AskTextAsync(
            "Müşterinin fişini okutun ya da belge numarasını yazın (fiş yoksa boş bırakın)",
            order.Receipts?.FirstOrDefault()?.DocumentNo, 200);
        // Null means the prompt was cancelled. An empty string means the return has no receipt.
        if (proof is null) return;

        // Reason and proof are trimmed, and WithoutReceipt is derived from a blank proof.
        var request = new OrderFiscalReturnRequest
        {
            Reason = reason.Trim(),
            ReceiptProof = proof.Trim(),
            WithoutReceipt = string.IsNullOrWhiteSpace(proof),
            Lines = selected.Select(s => new LineSelectionDto { LineId = s.Line.LineId, Quantity = s.Quantity }).ToList(),
        };
        // A new request gets a fresh idempotency token. Retries reuse the stored one instead.
        await SendReturnAsync(order, request, IdempotencyToken.New());
    }

    /// <summary>Sends the return; an unverified outcome keeps the request and its token so the next
    /// attempt repeats the same request instead of issuing a second return.</summary>
    private async Task SendReturnAsync(OrderSummaryDto order, OrderFiscalReturnRequest request, IdempotencyToken token)
    {
        // Both outcomes are captured inside the RunAsync delegate and handled after it returns.
        OrderFiscalReturnResponse? response = null;
        string? error = null;
        var ok = await RunAsync(async ct =>
        {
            try
            {
                // The approval wrapper supplies the PIN for the refund permission when the return
                // call needs one.
                var result = await Ctx.Approvals.RunAsync(
                    Permission.RefundPayment, "Pavo kısmi iade",
                    pin => Ctx.Api.FiscalReturnAsync(order.Id, request, pin, token, ct));
                // An approval that does not complete leaves both response and error null, and the
                // flow then ends silently.
                if (result.Completed)
                {
                    response = result.Value;
                    // A completed return clears any pending retry for this order.
                    _returnInFlight.Remove(order.Id);
                }
            }
            catch (ApiException e) when (e.Code == "fiscal_return_unverified")
            {
                // An unverified outcome stores this exact request and token, so pressing return
                // again resends it instead of creating a second return.
                _returnInFlight[order.Id] = (request, token);
                error = e.Message + " \"İade\"ye yeniden basınca aynı istek gider; ikinci iade yapılmaz.";
            }
            catch (ApiException e)
            {
                // Any other API error is a definite failure, so no retry entry is kept.
                _returnInFlight.Remove(order.Id);
                error = Dialogs.FiscalCancelDialogViewModel.ErrorText(e, request.WithoutReceipt);
            }
            catch (Exception e) when (e is HttpRequestException or TimeoutException or TaskCanceledException)
            {
                // Network failures leave the outcome unknown, so they are treated like the
                // unverified case.
                _returnInFlight[order.Id] = (request, token);
                error = "Bağlantı koptu; iadenin sonucu bilinmiyor. Müşteriye para vermeden önce \"İade\"ye "
                    + "yeniden basın: aynı istek gider, ikinci iade yapılmaz.";
            }
        }, "Pavo cihazında onaylayın");

        // Errors are shown after RunAsync ends, and the list is not reloaded.
        if (error is not null)
        {
            await Ctx.Dialogs.ShowMessageAsync("İade", error, true);
            return;
        }
        // Covers a RunAsync failure and an uncompleted approval.
        if (!ok || response is null) return;
        await Ctx.Dialogs.ShowMessageAsync("İade belgesi kesildi", response.Message, false);
        // The list is reloaded so the returned quantities and receipts are current.
        await LoadAsync();
    }

    /// <summary>
    /// Reads like "2 x name · amount", with the amount for the full remaining quantity. A note on
    /// earlier returns is added when part was already returned.
    /// </summary>
    private static string ReturnOptionText(ReturnableLineDto l)
        => $"{l.RemainingQuantity.ToString("0.###", Money.Turkish)} x {l.Name} · "
            + $"{Money.Format(FiscalReturnMath.Amount(l, l.RemainingQuantity), "TRY")}"
            + (l.ReturnedQuantity > 0
                ? string.Format(Money.Turkish, " (önce {0} iade edildi)",
                    l.ReturnedQuantity.ToString("0.###", Money.Turkish))
                : string.Empty);

    /// <summary>
    /// Sums FiscalReturnMath amounts over the selection. It is used for the send option's total.
    /// </summary>
    internal static decimal ReturnTotal(IEnumerable<(ReturnableLineDto Line, decimal Quantity)> selected)
        => selected.Sum(s => FiscalReturnMath.Amount(s.Line, s.Quantity));

    /// <summary>Cancels the given documents one after another; for more than one the result is
    /// reported as a count.</summary>
    private async Task CancelReceiptsAsync(OrderSummaryDto order, IReadOnlyList<Guid> paymentIds)
    {
        // An empty list cancels nothing and shows nothing.
        if (paymentIds.Count == 0) return;
        // Receipts are cancelled one after another through RunAsync. The call returns the last
        // successful cancel result and the count cancelled.
        var (last, cancelled) = await FiscalCancelFlow.CancelSequentiallyAsync(Ctx, order.Id, order.OrderNo,
            order.TableName, paymentIds, w => RunAsync(w));
        // A summary appears only for several receipts, and it is flagged as an error when fewer
        // than all were cancelled.
        if (paymentIds.Count > 1)
            await Ctx.Dialogs.ShowMessageAsync("Tümünü iptal et",
                string.Format(Money.Turkish, "{0} / {1} fiş iptal edildi.", cancelled, paymentIds.Count),
                cancelled < paymentIds.Count);
        // A completed cancel continues on the payment screen. Otherwise the list is reloaded.
        if (last is not null)
            await Ctx.Navigator.ToPaymentAsync(last.Order.Id);
        else
            await LoadAsync();
    }

    [RelayCommand]
    private Task OpenCashAsync() => Ctx.Navigator.ToCashAsync();

    [RelayCommand]
    private async Task ReopenAsync(OrderSummaryDto order)
    {
        // Only closed orders can be reopened.
        if (order is null || order.Status != OrderStatus.Closed) return;

        // A known fiscal sale skips the plain reopen and the confirmation entirely.
        if (order.FiscalSaleKey is not null)
        {
            // A fiscally sold order goes through the fiscal cancel flow instead of a plain reopen.
            await FiscalCancelAsync(order);
            return;
        }

        // The user confirms before the approval prompt.
        if (!await Ctx.Dialogs.ConfirmAsync(Strings.Reopen_Title,
                string.Format(Strings.Reopen_Confirm, order.OrderNo),
                danger: true)) return;

        // Set inside the RunAsync delegate and read after it.
        OrderDto? reopened = null;
        bool needsFiscalCancel = false;
        // The RunAsync result is not checked here. The outcome comes from the two captured
        // variables.
        await RunAsync(async ct =>
        {
            try
            {
                var result = await Ctx.Approvals.RunAsync(
                    Permission.ReopenOrder, Strings.Reopen_Title,
                    pin => Ctx.Api.ReopenOrderAsync(order.Id, pin, ct));
                // An uncompleted approval leaves reopened null, and no navigation follows.
                if (result.Completed) reopened = result.Value;
            }
            catch (ApiException e) when (e.Code == "fiscal_cancel_required")
            {
                // The order has a Pavo document: say what actually has to happen first.
                needsFiscalCancel = true;
            }
        });

        // The server can still require a fiscal cancel when the local order has no sale key. The
        // user is then offered the cancel flow.
        if (needsFiscalCancel && await Ctx.Dialogs.ConfirmAsync(Strings.Reopen_Title,
                "Bu adisyonun Pavo belgesi var; yeniden açmak için önce fiş iptali yapılır. Fiş iptali penceresi açılsın mı?",
                "Fişi iptal et",
                Strings.Common_Cancel, false))
            await FiscalCancelAsync(order);

        // A successful reopen continues on the payment screen for that order.
        if (reopened is not null)
            await Ctx.Navigator.ToPaymentAsync(reopened.Id);
    }

    public override bool HandleShortcut(Key key, ModifierKeys modifiers)
    {
        // Any modifier key leaves the shortcut unhandled.
        if (modifiers != ModifierKeys.None) return false;
        // F5 reloads the current tab without awaiting it.
        if (key == Key.F5)
        {
            _ = LoadAsync();
            return true;
        }
        // Escape goes to the floor screen. The navigation task is not awaited.
        if (key == Key.Escape)
        {
            Ctx.Navigator.ToFloorAsync();
            return true;
        }
        return false;
    }

    // ---------------------------------------------------------------- //
    // Products tab - filters (period, category, staff, channel, search) and a per-period
    // cross-tab, overall and grouped by period.
    // ---------------------------------------------------------------- //

    public IReadOnlyList<ReportOption<ProductSalesPreset>> ProductPresets => ProductSalesTexts.Presets;
    /// <summary>
    /// The option lists come from ProductSalesTexts, and the selected values below default to the
    /// first entry of each list.
    /// </summary>
    public IReadOnlyList<ReportOption<ProductSalesGrouping>> ProductGroupings => ProductSalesTexts.Groupings;
    public IReadOnlyList<ReportOption<ProductSalesSort>> ProductSorts => ProductSalesTexts.Sorts;
    public IReadOnlyList<ReportOption<bool>> ProductDirections => ProductSalesTexts.Directions;
    public IReadOnlyList<ReportOption<int>> ProductTops => ProductSalesTexts.Tops;
    public IReadOnlyList<ReportOption<bool>> ProductCellMetrics => ProductSalesTexts.CellMetrics;

    /// <summary>
    /// The first preset is the default. Its change handler sets From and To.
    /// </summary>
    [ObservableProperty] private ReportOption<ProductSalesPreset> _productPreset = ProductSalesTexts.Presets[0];
    /// <summary>
    /// A null value means "all". The list holds only that entry until the categories are loaded.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ReportOption<Guid?>> _productCategories = [new("Tümü", null)];
    /// <summary>
    /// Null until the filter load assigns the first entry.
    /// </summary>
    [ObservableProperty] private ReportOption<Guid?>? _productCategory;
    [ObservableProperty] private IReadOnlyList<ReportOption<Guid?>> _productUsers = [new("Tümü", null)];
    [ObservableProperty] private ReportOption<Guid?>? _productUser;
    /// <summary>
    /// Built from no areas at first. The active floor areas are added after the floor loads.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ProductChannelOption> _productChannels = ProductSalesTexts.BaseChannels([]);
    [ObservableProperty] private ProductChannelOption? _productChannel;
    /// <summary>
    /// Search has no change handler, so typing does not reload; the text is sent on the next load.
    /// </summary>
    [ObservableProperty] private string? _productSearch;
    [ObservableProperty] private ReportOption<ProductSalesGrouping> _productGrouping = ProductSalesTexts.Groupings[0];
    [ObservableProperty] private ReportOption<ProductSalesSort> _productSort = ProductSalesTexts.Sorts[0];
    [ObservableProperty] private ReportOption<bool> _productDirection = ProductSalesTexts.Directions[0];
    /// <summary>
    /// Zero means no limit. BuildProductQuery sends null in that case.
    /// </summary>
    [ObservableProperty] private ReportOption<int> _productTop = ProductSalesTexts.Tops[0];
    /// <summary>
    /// True shows amounts in the cross-tab cells, false shows quantities.
    /// </summary>
    [ObservableProperty] private ReportOption<bool> _productCellMetric = ProductSalesTexts.CellMetrics[0];
    /// <summary>
    /// Holds the last loaded product report. Changing it rebuilds ProductTable.
    /// </summary>
    [ObservableProperty] private ProductSalesReportDto? _productReport;
    /// <summary>
    /// Null when the report has no periods, meaning no cross-tab.
    /// </summary>
    [ObservableProperty] private System.Data.DataView? _productTable;
    /// <summary>
    /// Shows export results and errors.
    /// </summary>
    [ObservableProperty] private string? _productMessage;
    /// <summary>
    /// Set while filter selections are assigned in bulk, so each setter does not start its own
    /// load.
    /// </summary>
    private bool _suspendProductReload;
    /// <summary>
    /// Set while From and To are assigned from a preset, so MarkCustomRange does not switch the
    /// preset to Custom.
    /// </summary>
    private bool _applyingPreset;

    /// <summary>
    /// The report counts as grouped when it carries at least one period.
    /// </summary>
    public bool IsProductGrouped => ProductReport?.Periods is { Count: > 0 };
    /// <summary>
    /// Fixed note explaining what the quantity columns count.
    /// </summary>
    public string ProductNote =>
        "Adet: kapanan adisyonların iptal edilmemiş satırları (ikram dahil). İptal edilen satırlar "
        + "satıştan düşülür, ayrı sütundadır. Fiş iptali yapılan adisyon yeniden kapanana kadar rapora girmez.";

    /// <summary>
    /// The preset's range is computed from the business day, not from the system date.
    /// </summary>
    partial void OnProductPresetChanged(ReportOption<ProductSalesPreset> value)
    {
        // A preset without a range, such as Custom, leaves the window untouched.
        if (ProductSalesTexts.Range(value.Value, BusinessToday) is not { } range) return;
        _applyingPreset = true;                                   // From/To atamasının yeniden YÜKLEMESİNİ önler
        // Both ends are set under the guard so the half-updated window is never checked.
        try { From = range.From; To = range.To; }
        finally { _applyingPreset = false; }
        if (Tab == ReportTab.Products) _ = LoadAsync();           // gün de Ürünler'deyse TEK yükleme
    }

    /// <summary>
    /// Each filter change reloads through ReloadProducts, which applies the suspend, loaded and tab
    /// checks.
    /// </summary>
    partial void OnProductCategoryChanged(ReportOption<Guid?>? value) => ReloadProducts();
    partial void OnProductUserChanged(ReportOption<Guid?>? value) => ReloadProducts();
    partial void OnProductChannelChanged(ProductChannelOption? value) => ReloadProducts();
    partial void OnProductGroupingChanged(ReportOption<ProductSalesGrouping> value) => ReloadProducts();
    partial void OnProductSortChanged(ReportOption<ProductSalesSort> value) => ReloadProducts();
    partial void OnProductDirectionChanged(ReportOption<bool> value) => ReloadProducts();
    partial void OnProductTopChanged(ReportOption<int> value) => ReloadProducts();
    /// <summary>
    /// Switching the cell metric rebuilds the table from the report already loaded, with no API
    /// call.
    /// </summary>
    partial void OnProductCellMetricChanged(ReportOption<bool> value)
        => ProductTable = BuildProductTable(ProductReport, value.Value);
    /// <summary>
    /// A new report updates the grouped flag and rebuilds the cross-tab with the current metric.
    /// </summary>
    partial void OnProductReportChanged(ProductSalesReportDto? value)
    {
        OnPropertyChanged(nameof(IsProductGrouped));
        // Uses the current metric, so a reload keeps the amount or quantity view.
        ProductTable = BuildProductTable(value, ProductCellMetric.Value);
    }

    /// <summary>From/To elle değişip seçili hazır aralıkla artık eşleşmediğinde seçim "Özel" olur;
    /// hazır aralık atanırken çalışmaz.</summary>
    partial void OnFromChanged(DateTime value) => MarkCustomRange();
    /// <summary>
    /// To uses the same check as From.
    /// </summary>
    partial void OnToChanged(DateTime value) => MarkCustomRange();

    /// <summary>
    /// For example, a preset covering the 1st to the 7th becomes Custom when To is moved to the
    /// 6th.
    /// </summary>
    private void MarkCustomRange()
    {
        // Preset assignments and an already-Custom selection skip the check.
        if (_applyingPreset || ProductPreset.Value == ProductSalesPreset.Custom) return;
        // When the dates still match the preset's range, the preset is kept.
        if (ProductSalesTexts.Range(ProductPreset.Value, BusinessToday) is { } range
            && range.From == From.Date && range.To == To.Date) return;
        // The Custom option is looked up by value, not by position.
        ProductPreset = ProductSalesTexts.Presets.First(p => p.Value == ProductSalesPreset.Custom);
    }

    /// <summary>
    /// Reloads only after filters have loaded, when not suspended, and when the products tab is
    /// showing.
    /// </summary>
    private void ReloadProducts()
    {
        if (_suspendProductReload || !_productFiltersLoaded || Tab != ReportTab.Products) return;
        _ = LoadAsync();
    }

    /// <summary>
    /// For the name sort the direction flag is inverted when setting Ascending. Top 0 becomes null,
    /// and blank search is sent as null.
    /// </summary>
    internal ProductSalesQuery BuildProductQuery(DateOnly from, DateOnly to) => new()
    {
        From = from, To = to,
        CategoryId = ProductCategory?.Value,
        Search = string.IsNullOrWhiteSpace(ProductSearch) ? null : ProductSearch.Trim(),
        UserId = ProductUser?.Value,
        OrderType = ProductChannel?.Type,
        AreaId = ProductChannel?.AreaId,
        GroupBy = ProductGrouping.Value,
        Sort = ProductSort.Value,
        Ascending = ProductSort.Value == ProductSalesSort.Name ? !ProductDirection.Value : ProductDirection.Value,
        Top = ProductTop.Value > 0 ? ProductTop.Value : null,
        Detail = true,
    };

    /// <summary>
    /// The filter lists load once and the report follows, so filter defaults exist before the query
    /// is built.
    /// </summary>
    private async Task LoadProductSalesAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Clears any export message from the previous report.
        ProductMessage = null;
        // Süzgeç yüklemesi bir kez başlatılır; hata/iptalde bir sonraki yüklemede yeniden denensin diye temizlenir.
        if (_productFiltersTask is { IsCanceled: true } or { IsFaulted: true }) _productFiltersTask = null;
        // Every later load awaits the same filter task instead of starting another one.
        _productFiltersTask ??= LoadProductFiltersAsync(ct);
        await _productFiltersTask;
        // The query is built after the filters load, so it uses the default selections assigned
        // there.
        var report = await Ctx.Api.GetProductSalesReportAsync(BuildProductQuery(from, to), ct);
        // Setting ProductReport rebuilds the cross-tab through its change handler.
        ProductReport = report;
        ProductLines = report.Lines;
        // Server totals are preferred. Lines are summed only when the report has no totals.
        if (report.Totals is { } t)
        {
            // With Top 10 and 57 products, the text notes that the first 10 of 57 products are
            // shown.
            var suffix = ProductTop.Value > 0 && t.ProductCount > report.Lines.Count
                ? "İlk {5} gösteriliyor · toplam {0} ürün · {1} adet (ikram {2}, iptal {3}) · {4}"
                : "{0} ürün · {1} adet (ikram {2}, iptal {3}) · {4}";
            // Placeholder 5 is the number of lines shown. The other placeholders are the server's
            // totals.
            TotalsText = string.Format(Money.Turkish, suffix, t.ProductCount,
                t.Quantity.ToString("0.###", Money.Turkish),
                t.CompQuantity.ToString("0.###", Money.Turkish),
                t.VoidedQuantity.ToString("0.###", Money.Turkish),
                Money.Format(t.Amount, "TRY"), report.Lines.Count);
        }
        else
            TotalsText = string.Format(Strings.Reports_ProductTotals,
                report.Lines.Sum(l => l.Quantity).ToString("0.###", Money.Turkish),
                Money.Format(report.Lines.Sum(l => l.Amount), "TRY"));
    }

    /// <summary>Three independent lookups, each tolerated on its own: a filter list that fails to load
    /// must not block the report itself.</summary>
    private async Task LoadProductFiltersAsync(CancellationToken ct)
    {
        // Each lookup has its own try, so one failing list leaves the others and the report
        // working.
        try
        {
            // Inactive categories are listed too, with a marked name.
            var categories = await Ctx.Api.GetCategoriesAsync(ct);   // pasif kategoriler de işaretlenerek listelenir
            // The "all" entry comes first, then categories by sort order and then by name.
            ProductCategories = new[] { new ReportOption<Guid?>("Tümü", null) }
                .Concat(categories.OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
                    .Select(c => new ReportOption<Guid?>(c.IsActive ? c.Name : $"{c.Name} (pasif)", c.Id)))
                .ToList();
        }
        catch (Exception e) when (e is not OperationCanceledException) { /* sekme yine de çalışır */ }

        // Cancellation is not caught here. It ends the filter task, which is cleared and retried
        // on the next load.
        try
        {
            // Users are listed by name, with "all" first.
            var users = await Ctx.Api.GetUsersAsync(ct);
            ProductUsers = new[] { new ReportOption<Guid?>("Tümü", null) }
                .Concat(users.OrderBy(u => u.Name).Select(u => new ReportOption<Guid?>(u.Name, u.Id)))
                .ToList();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Users the caller cannot list are still answerable from the sales report itself.
            try
            {
                // Fallback list: users with sales in the 93 days up to the business day. Users
                // without sales there are missing.
                var today = DateOnly.FromDateTime(BusinessToday);
                var sales = await Ctx.Api.GetUserSalesAsync(today.AddDays(-93), today, ct);
                ProductUsers = new[] { new ReportOption<Guid?>("Tümü", null) }
                    .Concat(sales.Lines.OrderBy(u => u.UserName)
                        .Select(u => new ReportOption<Guid?>(u.UserName, u.UserId))).ToList();
            }
            catch (Exception e2) when (e2 is not OperationCanceledException) { /* personel süzgeci yine de çalışır */ }
        }

        // Channels keep the base entries even when the floor cannot be read.
        try
        {
            var floor = await Ctx.Api.GetFloorAsync(ct);
            // Only active areas are used, in their sort order.
            ProductChannels = ProductSalesTexts.BaseChannels(floor.Areas
                .Where(a => a.IsActive).OrderBy(a => a.SortOrder).Select(a => (a.Id, a.Name)));
        }
        catch (Exception e) when (e is not OperationCanceledException) { /* temel iki kanal yeterli */ }

        // Varsayılan seçimler yeniden yükleme tetiklemeden atanır.
        _suspendProductReload = true;
        // The null-coalescing assignment keeps any selection made earlier and otherwise picks the
        // first entry.
        try
        {
            ProductCategory ??= ProductCategories[0];
            ProductUser ??= ProductUsers[0];
            ProductChannel ??= ProductChannels[0];
        }
        finally { _suspendProductReload = false; }
        // Set last, so filter changes reload the report only from this point on.
        _productFiltersLoaded = true;
    }

    [RelayCommand]
    private void ClearProductFilters()
    {
        // All four filters are reset under suspension, followed by one explicit load.
        _suspendProductReload = true;
        try
        {
            ProductCategory = ProductCategories[0];
            ProductUser = ProductUsers[0];
            ProductChannel = ProductChannels[0];
            ProductSearch = null;
        }
        finally { _suspendProductReload = false; }
        // The single reload after reset, which also picks up the cleared search.
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task ExportProductsCsvAsync()
    {
        // Exports the last loaded report, not the current filter settings.
        var report = ProductReport;
        // An empty or missing report shows a message instead of opening the save dialog.
        if (report is null || report.Lines.Count == 0)
        {
            ProductMessage = "Aktarılacak satır yok. Önce raporu gösterin.";
            return;
        }
        var path = await Ctx.Dialogs.PickSaveFileAsync(
            ProductSalesCsv.FileName(report, "urun-satis"),
            "CSV — Excel, noktalı virgül ayraçlı (*.csv)|*.csv");
        // Cancelling the save dialog does nothing.
        if (path is null) return;
        try
        {
            // The whole file is written from the bytes built by ProductSalesCsv.
            await File.WriteAllBytesAsync(path, ProductSalesCsv.ToBytes(report));
            ProductMessage = string.Format(Money.Turkish, "{0} ürün kaydedildi: {1}", report.Lines.Count, path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IO and permission errors are shown. Other exceptions propagate.
            ProductMessage = e.Message;
        }
    }

    /// <summary>
    /// Builds the cross-tab of products by period. It returns null when the report has no periods.
    /// </summary>
    internal static System.Data.DataView? BuildProductTable(ProductSalesReportDto? report, bool amounts)
    {
        var periods = report?.Periods;
        // A null report and a report without periods are treated the same way.
        if (periods is null || periods.Count == 0) return null;
        // Chooses between amount and quantity for each cell.
        decimal V(ProductSalesCellDto n) => amounts ? n.Amount : n.Quantity;

        // Columns: product, category, one decimal column per period, then the total.
        var table = new System.Data.DataTable();
        table.Columns.Add(new System.Data.DataColumn("p", typeof(string)) { Caption = "Ürün" });
        table.Columns.Add(new System.Data.DataColumn("k", typeof(string)) { Caption = "Kategori" });
        // Period columns are named c0, c1 and so on, with the period label as the caption.
        for (int i = 0; i < periods.Count; i++)
            table.Columns.Add(new System.Data.DataColumn("c" + i, typeof(decimal)) { Caption = periods[i].Label });
        table.Columns.Add(new System.Data.DataColumn("t", typeof(decimal)) { Caption = "Toplam" });

        // Periods were checked above, so the report is not null here.
        foreach (var l in report!.Lines)
        {
            var row = table.NewRow();
            row["p"] = l.ProductName;
            row["k"] = l.CategoryName ?? string.Empty;
            for (int i = 0; i < periods.Count; i++)
                row["c" + i] = l.Cells is { } cs && i < cs.Count ? V(cs[i]) : 0m;
            // The total comes from the line's own total, not from adding the cells.
            row["t"] = amounts ? l.Amount : l.Quantity;
            table.Rows.Add(row);
        }
        // The totals row is added only when the totals carry cells.
        if (report.Totals is { } t && t.Cells is { } tc)
        {
            var row = table.NewRow();
            row["p"] = string.Format(Money.Turkish, "{0} ({1} ürün)", "Toplam", t.ProductCount);
            row["k"] = string.Empty;
            // Extra periods beyond the totals' cells stay empty in the totals row.
            for (int i = 0; i < periods.Count && i < tc.Count; i++) row["c" + i] = V(tc[i]);
            row["t"] = amounts ? t.Amount : t.Quantity;
            table.Rows.Add(row);
        }
        // Returns the default view for binding.
        return table.DefaultView;
    }
}
