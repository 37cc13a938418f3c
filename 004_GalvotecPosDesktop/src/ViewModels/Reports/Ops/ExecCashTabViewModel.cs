/*
 * Builds the cash-session report tab. LoadAsync fetches a report for a filter, then Apply turns it
 * into KPI cards, session, user, day and month rows and a net-difference trend, and the statement
 * user list is filled once. Selecting a session row starts a detail fetch through the generated
 * property-change hook, and opening the statement view or picking a statement user starts a
 * statement fetch for the loaded filter's dates. Both fetches drop a late response if the
 * selection or filter changed in the meantime. The current view, the loaded detail and the loaded
 * statement decide the PDF title and which PDF is built.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Domain.Pdf;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Views.Reports.Controls;

namespace Galvotec.Pos.Desktop.ViewModels.Reports.Ops;

/// <summary>
/// Kasa raporu — kasa oturumlarından (açılış/kapanış) beslenen veriler. Görünümler: Oturumlar
/// (→ kapanış fişi), Kullanıcılar, Günler, Aylar ve Kasa farkı ekstresi.
/// </summary>
public sealed partial class ExecCashTabViewModel : ExecTabBase
{
    /// <summary>Kapanmamış oturumda görünmeyen sayımın etiketi.</summary>
    public const string BlindText = "Kapanışta görünür";
    /// <summary>İmza çerçevesinin başlığı.</summary>
    public const string SignatureHeading = "Okudum, kayıtlar doğrudur";

    public ExecCashTabViewModel(PageContext ctx, ILicenseState? license = null) : base(ctx, license)
    {
        Views = new[]
        {
            new ExecChoice<CashView>(CashView.Sessions, "Oturumlar"),
            new ExecChoice<CashView>(CashView.Users, "Kullanıcılar"),
            new ExecChoice<CashView>(CashView.Days, "Günler"),
            new ExecChoice<CashView>(CashView.Months, "Aylar"),
            new ExecChoice<CashView>(CashView.Statement, "Kasa farkı ekstresi"),
        };
        // Assigns the backing field rather than View, so OnViewChanged does not run during
        // construction and no statement load starts; the tab opens on the first entry, Sessions.
        view = Views[0];
    }

    public override ExecReportTab Key => ExecReportTab.Cash;
    /// <summary>
    /// This tab opts out of period comparison and the extra filter controls.
    /// </summary>
    public override bool SupportsCompare => false;
    public override bool SupportsExtraFilters => false;
    /// <summary>Denetim: kasa raporu izinlerinden biri <b>ve</b> kasa modülü.</summary>
    public override bool IsAvailable => (Ctx.Session.Has(Permission.OwnerCash)
        || Ctx.Session.Has(Permission.ViewReports)
        || Ctx.Session.Has(Permission.ViewReports)
        || Ctx.Session.Has(Permission.ViewReports)) && HasModule(LicensedModule.AdvancedReports);

    /// <summary>
    /// The Sessions title switches to the closing-slip title only while a session detail is loaded;
    /// OnDetailChanged and OnViewChanged raise this property so the title follows both.
    /// </summary>
    public override string PdfTitle => View.Value switch
    {
        CashView.Statement => "Kasa Farkı Ekstresi",
        CashView.Sessions when Detail != null => "Kasa Kapanış Fişi",
        _ => "Kasa Raporu",
    };

    public IReadOnlyList<ExecChoice<CashView>> Views { get; }

    /// <summary>
    /// Görünüm sekmeleri — "Kullanıcılar" yalnız başkalarının kasasını görme yetkisindeyken;
    /// değilse sekme elenir.
    /// </summary>
    public IReadOnlyList<ExecChoice<CashView>> VisibleViews =>
        CanSeeOthers ? Views : Views.Where(v => v.Value != CashView.Users).ToList();

    /// <summary>
    /// Görünüm çipleri — <see cref="VisibleViews"/> üzerinden, seçili <see cref="View"/> işaretli.
    /// </summary>
    public IReadOnlyList<CashViewChip> ViewChips => VisibleViews.Select(v => new CashViewChip(v)
    {
        IsSelected = v.Value == View.Value,
    }).ToList();

    /// <summary>
    /// Maps the clicked chip back to the entry in Views with the same value, so View always holds
    /// one of the instances created in the constructor; a null chip is ignored.
    /// </summary>
    [RelayCommand]
    private void SelectView(CashViewChip? chip)
    {
        if (chip is null) return;
        View = Views.First(v => v.Value == chip.Choice.Value);
    }

    /// <summary>
    /// Each field generates an observable property with change notification; the list fields start
    /// as empty arrays so bindings see an empty list rather than null before the first load.
    /// </summary>
    [ObservablePropertyAttribute] private ExecChoice<CashView> view;
    [ObservablePropertyAttribute] private CashReportDto? data;
    [ObservablePropertyAttribute] private IReadOnlyList<ExecKpiCard> cards = Array.Empty<ExecKpiCard>();
    [ObservablePropertyAttribute] private IReadOnlyList<ExecCashRow> sessions = Array.Empty<ExecCashRow>();
    [ObservablePropertyAttribute] private IReadOnlyList<ExecCashUserRow> users = Array.Empty<ExecCashUserRow>();
    [ObservablePropertyAttribute] private IReadOnlyList<ExecCashPeriodRow> days = Array.Empty<ExecCashPeriodRow>();
    [ObservablePropertyAttribute] private IReadOnlyList<ExecCashPeriodRow> months = Array.Empty<ExecCashPeriodRow>();
    [ObservablePropertyAttribute] private IReadOnlyList<ChartSeries> trend = Array.Empty<ChartSeries>();
    [ObservablePropertyAttribute] private IReadOnlyList<string> trendLabels = Array.Empty<string>();
    /// <summary>
    /// Changing SelectedSession runs LoadDetailAsync through OnSelectedSessionChanged, so selection
    /// alone drives the detail panel.
    /// </summary>
    [ObservablePropertyAttribute] private ExecCashRow? selectedSession;
    [ObservablePropertyAttribute] private CashSessionDetailDto? detail;
    [ObservablePropertyAttribute] private IReadOnlyList<ExecCashMovementRow> movements = Array.Empty<ExecCashMovementRow>();
    [ObservablePropertyAttribute] private IReadOnlyList<CashCountLineDto> countLines = Array.Empty<CashCountLineDto>();

    /// <summary>
    /// Kept across reloads: LoadAsync fills it only while it is empty.
    /// </summary>
    public ObservableCollection<ExecChoice<Guid>> StatementUsers { get; } = new();
    [ObservablePropertyAttribute] private ExecChoice<Guid>? statementUser;
    [ObservablePropertyAttribute] private CashStatementDto? statement;
    [ObservablePropertyAttribute] private IReadOnlyList<ExecStatementMonth> statementMonths = Array.Empty<ExecStatementMonth>();
    [ObservablePropertyAttribute] private string statementTotals = "";

    /// <summary>
    /// Uses the server's flag from the loaded report when there is one; before any report is loaded
    /// it falls back to the OwnerCash permission.
    /// </summary>
    public bool CanSeeOthers => Data?.CanSeeOthers ?? Ctx.Session.Has(Permission.OwnerCash);
    public bool IsSessionsView => View.Value == CashView.Sessions;
    public bool IsUsersView => View.Value == CashView.Users;
    public bool IsDaysView => View.Value == CashView.Days;
    public bool IsMonthsView => View.Value == CashView.Months;
    public bool IsStatementView => View.Value == CashView.Statement;

    public bool HasDetail => Detail is not null;

    /// <summary>
    /// Fark → ("+12,50 fazla" / "-3,00 açık" / "0,00"); <c>null</c> (kör sayım) → <see cref="BlindText" />.
    /// Ton: fazla = <see cref="ExecTone.Good" />, açık = <see cref="ExecTone.Bad" />, sıfır = <see cref="ExecTone.Neutral" />.
    /// </summary>
    public static (string Text, ExecTone Tone) DiffText(decimal? diff, string currency)
    {
        // The amount handed to Money.Format is never negative; the sign is added as text. For
        // example 12.50 gives "+ " plus the formatted 12.50 and " fazla" with Good, -3 negates to
        // 3 and gives "− " plus " açık" with Bad, zero gives a formatted 0 with Neutral, and null
        // gives BlindText with Muted.
        if (diff is null) return (BlindText, ExecTone.Muted);
        return diff.Value switch
        {
            > 0 => ("+ " + Money.Format(diff.Value, currency) + " fazla", ExecTone.Good),
            < 0 => ("− " + Money.Format(-diff.Value, currency) + " açık", ExecTone.Bad),
            _ => (Money.Format(0, currency), ExecTone.Neutral),
        };
    }

    public override async Task LoadAsync(ExecReportFilter filter, CancellationToken ct)
    {
        var data = await Ctx.Api.GetExecCashAsync(filter, ct);
        // LoadedFilter is set before the statement load so LoadStatementAsync uses this filter,
        // and a statement response still pending for an older filter is discarded.
        LoadedFilter = filter;
        Apply(data);
        // Runs after Apply because its fallbacks and default pick read Data.
        if (StatementUsers.Count == 0) await FillStatementUsersAsync(ct);
        // The statement is refetched on reload only while its tab is open; otherwise it is cleared
        // and loads when the tab is next shown.
        if (IsStatementView) await LoadStatementAsync();
        else Statement = null;
    }

    /// <summary>
    /// Ekstre kullanıcı listesi — önce izin-farkında filtre-seçenekleri uç noktası; o boş/hatalıysa
    /// ve <see cref="CanSeeOthers"/> false ise yalnız kendi adı, aksi halde oturum satırlarındaki
    /// açan kullanıcılar.
    /// </summary>
    private async Task FillStatementUsersAsync(CancellationToken ct)
    {
        StatementUsers.Clear();
        // Only OwnerCash holders query the filter-options endpoint; any exception there is
        // swallowed so the fallback below still fills the list.
        if (Ctx.Session.Has(Permission.OwnerCash))
        {
            try
            {
                var opts = await Ctx.Api.GetExecFilterOptionsAsync(ct);
                foreach (var u in opts.Users) StatementUsers.Add(new ExecChoice<Guid>(u.Id, u.Name));
            }
            catch (Exception) { /* izinsiz tenant/taban sürümü → aşağıdaki geri düşüm */ }
        }
        // When the list is still empty, a user without CanSeeOthers gets only their own entry;
        // otherwise, or when there is no session user, there is one entry per distinct
        // OpenedByUserId in the loaded sessions, named after that group's first session. No
        // sessions leaves the list empty.
        if (StatementUsers.Count == 0)
        {
            if (!CanSeeOthers && Ctx.Session.User is { } me) StatementUsers.Add(new ExecChoice<Guid>(me.Id, me.Name));
            else foreach (var g in (Data?.Sessions ?? Array.Empty<CashSessionRowDto>())
                .GroupBy(s => s.OpenedByUserId))
                StatementUsers.Add(new ExecChoice<Guid>(g.Key, g.First().OpenedByName));
        }
        // Default is the entry matching the report's first user row, else the first entry, else
        // null. Writing the field skips OnStatementUserChanged so no fetch starts here; the next
        // line raises the notification by hand, and LoadAsync loads the statement itself when its
        // view is open.
        statementUser = StatementUsers.FirstOrDefault(u => u.Value == Data?.Users.FirstOrDefault()?.UserId)
            ?? StatementUsers.FirstOrDefault();
        OnPropertyChanged(nameof(StatementUser));
    }

    public void Apply(CashReportDto d)
    {
        // Currency is set first because Row reads it when formatting each session's difference.
        Currency = d.Currency;
        Data = d;
        // The net-difference card is Bad below zero, Good above and otherwise Neutral; the
        // threshold card turns Bad as soon as one session is over the threshold.
        Cards = new[]
        {
            new ExecKpiCard(
                "Net fark",
                DiffText(d.NetDifference, d.Currency).Text,
                null,
                d.NetDifference < 0 ? ExecTone.Bad : d.NetDifference > 0 ? ExecTone.Good : ExecTone.Neutral,
                $"{d.ClosedSessionCount} kapanmış oturum"),
            new ExecKpiCard("Fazla toplamı", M(d.OverageTotal), null, ExecTone.Neutral),
            new ExecKpiCard("Açık toplamı", M(d.ShortageTotal), null, ExecTone.Neutral),
            new ExecKpiCard("Eşiği aşan", N(d.OverThresholdCount), null,
                d.OverThresholdCount > 0 ? ExecTone.Bad : ExecTone.Neutral, $"Eşik {M(d.ThresholdAmount)}"),
        };
        Sessions = d.Sessions.Select(Row).ToList();
        // User rows mark only a negative net as Bad; a positive net stays Neutral, unlike the day
        // and month rows.
        Users = d.Users.Select(u => new ExecCashUserRow(u.Name, N(u.SessionCount), DiffText(u.NetDifference, d.Currency).Text, M(u.AverageDifference), M(u.OverageTotal), M(u.ShortageTotal), N(u.ShortageSessionCount), M(u.LargestShortage), u.NetDifference < 0 ? ExecTone.Bad : ExecTone.Neutral)).ToList();
        Days = d.Days.Select(p => new ExecCashPeriodRow(p.Label, N(p.SessionCount), DiffText(p.NetDifference, d.Currency).Text, M(p.OverageTotal), M(p.ShortageTotal), p.NetDifference < 0 ? ExecTone.Bad : p.NetDifference > 0 ? ExecTone.Good : ExecTone.Neutral)).ToList();
        Months = d.Months.Select(p => new ExecCashPeriodRow(p.Label, N(p.SessionCount), DiffText(p.NetDifference, d.Currency).Text, M(p.OverageTotal), M(p.ShortageTotal), p.NetDifference < 0 ? ExecTone.Bad : p.NetDifference > 0 ? ExecTone.Good : ExecTone.Neutral)).ToList();
        // Trend: en çok 62 gün ise günlük noktalar, daha uzun aralıklarda aylık.
        var cashPts = d.Days.Count > 62 ? d.Months : d.Days;
        Trend = new[] { new ChartSeries("Net fark", cashPts.Select(p => p.NetDifference).ToList()) };
        TrendLabels = cashPts.Select(p =>
            d.Days.Count <= 62 ? p.Start.ToString("dd.MM", Tr) : p.Label).ToList();
        // A reload resets the detail panel; clearing SelectedSession also runs
        // LoadDetailAsync(null), which empties Movements and CountLines.
        Detail = null;
        SelectedSession = null;
        // IsEmpty follows the report's session count, while HasData is set even for an empty
        // report.
        IsEmpty = d.SessionCount == 0;
        HasData = true;
        // These are computed from Data and View, so they are raised by hand after Data changes.
        OnPropertyChanged(nameof(CanSeeOthers));
        OnPropertyChanged(nameof(VisibleViews));
        OnPropertyChanged(nameof(ViewChips));
    }

    /// <summary>
    /// Open sessions show BlindText instead of expected and counted cash; a missing amount on a
    /// closed session shows as zero. An over-threshold session is always Bad, whatever the sign of
    /// its difference.
    /// </summary>
    private ExecCashRow Row(CashSessionRowDto s)
    {
        var (text, tone) = DiffText(s.Difference, Currency);
        var blind = s.Status == CashSessionStatus.Open;
        return new ExecCashRow(
            s,
            s.BusinessDate.ToString("dd.MM.yyyy", Tr),
            s.RegisterName,
            $"{s.OpenedByName} · {s.OpenedAt:HH:mm}",
            s.ClosedAt is { } ca ? $"{s.ClosedByName} · {ca:HH:mm}" : "Açık",
            M(s.OpeningCash),
            M(s.CashSales),
            $"+{M(s.MovementsIn)} / −{M(s.MovementsOut)}",
            s.TopUpCashIn == 0 ? "—" : M(s.TopUpCashIn),
            $"{M(s.CardSales)} / {M(s.OtherSales)}",
            blind ? BlindText : M(s.ExpectedCash ?? 0),
            blind ? BlindText : M(s.CountedCash ?? 0),
            text,
            s.OverThreshold ? ExecTone.Bad : tone,
            s.OverThreshold,
            s.CloseNote);
    }

    /// <summary>Seçili oturumun hareket + sayım ayrıntısı (kör sayım sunucuda süzülür).</summary>
    public async Task LoadDetailAsync(ExecCashRow? row)
    {
        // A null row is what arrives when CloseDetail or Apply clears the selection, so the detail
        // state is emptied here.
        if (row is null)
        {
            Detail = null;
            Movements = Array.Empty<ExecCashMovementRow>();
            CountLines = Array.Empty<CashCountLineDto>();
            return;
        }
        try
        {
            var d = await Ctx.Api.GetExecCashSessionAsync(row.Dto.SessionId);
            // If the user selected another row while the fetch ran, this response is dropped so an
            // older session cannot replace the newer one's detail.
            if (!ReferenceEquals(SelectedSession, row)) return;
            Movements = d.Movements.Select(m => new ExecCashMovementRow(
                m.At.ToString("HH:mm", Tr),
                m.IsLoyaltyTopUp
                    ? (m.Type == CashMovementType.In ? "Tezgah bakiye yükleme (avans)" : "Tezgah bakiye yükleme iptali")
                    : (m.Type == CashMovementType.In ? "Kasaya giriş" : "Kasadan çıkış"),
                (m.Type == CashMovementType.In ? "+" : "−") + M(m.Amount),
                m.Reason,
                m.UserName,
                m.IsLoyaltyTopUp)).ToList();
            // Detail is assigned last, so when OnDetailChanged raises HasDetail and PdfTitle the
            // movement and count lists are already filled.
            CountLines = d.CountLines;
            Detail = d;
        }
        catch (Exception ex) { await Ctx.Errors.HandleAsync(ex, nameof(ExecCashTabViewModel)); }
    }

    /// <summary>
    /// Clearing the selection is enough: OnSelectedSessionChanged then clears Detail and both
    /// lists.
    /// </summary>
    [RelayCommand]
    private void CloseDetail() => SelectedSession = null;

    /// <summary>
    /// Started without awaiting; LoadStatementAsync handles its own errors and ignores the call
    /// while no filter is loaded.
    /// </summary>
    partial void OnStatementUserChanged(ExecChoice<Guid>? value) => _ = LoadStatementAsync();

    /// <summary>
    /// ViewChips, the Is…View flags and PdfTitle are computed from View, so they are raised here.
    /// </summary>
    partial void OnViewChanged(ExecChoice<CashView> value)
    {
        OnPropertyChanged(nameof(ViewChips));
        OnPropertyChanged(nameof(IsSessionsView));
        OnPropertyChanged(nameof(IsUsersView));
        OnPropertyChanged(nameof(IsDaysView));
        OnPropertyChanged(nameof(IsMonthsView));
        OnPropertyChanged(nameof(IsStatementView));
        OnPropertyChanged(nameof(PdfTitle));
        // ekstre sekmesi açıldığında ekstre henüz yüklenmediyse yükle.
        if (value.Value == CashView.Statement && Statement is null) _ = LoadStatementAsync();
    }

    partial void OnSelectedSessionChanged(ExecCashRow? value) => _ = LoadDetailAsync(value);
    partial void OnDetailChanged(CashSessionDetailDto? value)
    {
        OnPropertyChanged(nameof(HasDetail));
        OnPropertyChanged(nameof(PdfTitle));
    }

    /// <summary>
    /// Needs both a statement user and a loaded filter; before the first LoadAsync, or with an
    /// empty user list, nothing is fetched. Only the filter's From and To dates reach the request.
    /// </summary>
    public async Task LoadStatementAsync()
    {
        var user = StatementUser;
        var filter = LoadedFilter;
        if (user is null || filter is null) return;
        try
        {
            var st = await Ctx.Api.GetExecCashStatementAsync(user.Value, filter.From, filter.To);
            // kullanıcı değiştiyse ya da filtre yenilendiyse gecikmiş yanıt eski kişinin
            // ekstresini yenisinin üstüne basardı.
            if (StatementUser?.Value != user.Value || !ReferenceEquals(LoadedFilter, filter)) return;
            ApplyStatement(st);
        }
        catch (Exception ex) { await Ctx.Errors.HandleAsync(ex, nameof(ExecCashTabViewModel)); }
    }

    public void ApplyStatement(CashStatementDto st)
    {
        // The statement's currency replaces the report's, so later formatting follows the
        // statement.
        Currency = st.Currency;
        Statement = st;
        StatementMonths = st.Months.Select(m => new ExecStatementMonth(
            m.Label,
            m.Rows.Select(r =>
            {
                var (text, tone) = DiffText(r.Difference, st.Currency);
                return new ExecStatementRow(r.Date.ToString("dd.MM.yyyy", Tr), r.RegisterName, M(r.Expected), M(r.Counted), text, tone, r.Note);
            }).ToList(),
            M(m.Overage),
            M(m.Shortage),
            DiffText(m.Net, st.Currency).Text)).ToList();
        // For example five sessions give "5 oturum · Toplam fazla …" followed by the shortage
        // total and the signed net text from DiffText.
        StatementTotals = $"{st.SessionCount} oturum · Toplam fazla {M(st.Overage)} · Toplam açık {M(st.Shortage)} · Net {DiffText(st.Net, st.Currency).Text}";
    }

    /// <summary>
    /// Chooses the document: the statement view with a loaded statement prints the statement,
    /// Sessions with a loaded detail prints the closing slip, and every other case, including the
    /// statement view before its statement arrives, prints the period report from Data.
    /// </summary>
    public override byte[] BuildPdf(ExecPdfContext context)
    {
        if (View.Value == CashView.Statement && Statement is not null)
            return ExecOpsPdfs.Statement(Statement, context).Build();
        return (View.Value, Detail) switch
        {
            (CashView.Sessions, not null) => ExecOpsPdfs.SessionSlip(Detail, Currency, context).Build(),
            _ => ExecOpsPdfs.CashPeriod(Data!, context).Build(),
        };
    }
}
