/*
 * A report-centre tab that loads QR menu statistics for a date range, an optional category and an
 * hour window, and turns them into on-screen rows, menu-engineering summaries, reorder suggestions
 * and a PDF. LoadRangeAsync is the only load path. It runs one load at a time through a semaphore,
 * fills the category list after its first successful fetch, calls the stats endpoint and hands the
 * result to Apply, which replaces Data, Rows and Suggestions. Changing the category or hour filter
 * reloads quietly with the last range, but only once a first load has set Data. Run wraps
 * user-triggered work so that failures land in Message instead of throwing.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Domain.Pdf;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Reports;

/// <summary>
/// Rapor merkezindeki QR menü sekmesi. Ürün tablosu, menü mühendisliği ve sıralama önerileri PDF'e aktarılır.
/// </summary>
public sealed partial class QrMenuReportTab : ObservableObject, IExecReportTab
{
    /// <summary>
    /// Turkish culture for the N0 and decimal formats in both the on-screen texts and the PDF, so
    /// figures use Turkish separators.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    private readonly PageContext _ctx;
    private readonly ILicenseState? _license;
    /// <summary>
    /// One slot, so loads run strictly one after another; a quiet reload that starts during another
    /// load waits instead of interleaving its updates to Categories and Rows.
    /// </summary>
    private readonly SemaphoreSlim _load = new(1, 1);
    /// <summary>
    /// The default range is the last 30 days inclusive: today minus 29 through today. Every
    /// LoadRangeAsync call overwrites it, so quiet reloads reuse whatever range was last requested.
    /// </summary>
    private DateOnly _from = DateOnly.FromDateTime(DateTime.Today.AddDays(-29));
    private DateOnly _to = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Set before the category fetch so a successful fetch is not repeated and the categories are
    /// not appended twice.
    /// </summary>
    private bool _categoriesLoaded;

    public QrMenuReportTab(PageContext ctx, ILicenseState? license = null)
    {
        _ctx = ctx;
        _license = license;
        // Without a license state, availability depends on the permission alone. With one,
        // IsAvailable is re-announced whenever the modules or the license state change.
        if (license is not null)
            license.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(ILicenseState.Modules) or nameof(ILicenseState.State))
                    OnPropertyChanged(nameof(IsAvailable));
            };
        // A null value means the whole day. The night window (23, 6) wraps past midnight, so its
        // From is greater than its To and is sent to the query unchanged.
        Hours = new[]
        {
            new QrReportChoice<(int From, int To)?>(null, "Tüm gün"),
            new((6, 11), "Kahvaltı (06–11)"), new((11, 15), "Öğle (11–15)"), new((15, 18), "İkindi (15–18)"),
            new((18, 23), "Akşam (18–23)"), new((23, 6), "Gece (23–06)"),
        };
        // Setting the defaults here runs the change hooks, but ReloadQuietly returns at once
        // because Data is still null.
        SelectedHour = Hours[0];
        Categories.Add(new QrReportChoice<Guid?>(null, "Tüm kategoriler"));
        SelectedCategory = Categories[0];
    }

    public ExecReportTab Key => ExecReportTab.QrMenu;
    public string Title => "QR menü";
    /// <summary>
    /// Viewing needs the ViewReports permission and, when a license state was given, the QrMenu
    /// module as well.
    /// </summary>
    public bool IsAvailable => _ctx.Session.Has(Permission.ViewReports) && (_license is null || _license.HasModule(LicensedModule.QrMenu));
    public bool SupportsCompare => false;
    public bool SupportsGranularity => false;
    public bool SupportsExtraFilters => false;
    /// <summary>
    /// Together with NoData this gives three states: not loaded (both false), loaded with stats,
    /// and loaded without stats.
    /// </summary>
    public bool HasData => Data is { HasStats: true };
    public string PdfTitle => "QR menü istatistikleri";
    /// <summary>
    /// Applying a suggested order needs ManageMenu, a permission separate from viewing reports.
    /// </summary>
    public bool CanApply => _ctx.Session.Has(Permission.ManageMenu);

    public IReadOnlyList<QrReportChoice<(int From, int To)?>> Hours { get; }
    public ObservableCollection<QrReportChoice<Guid?>> Categories { get; } = new();

    /// <summary>
    /// The texts listed here are computed properties, so they re-read Data only when these
    /// notifications fire.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasData), nameof(NoData), nameof(TotalsText), nameof(EngineeringText), nameof(UpdatedText),
        nameof(StarText), nameof(PlowhorseText), nameof(PuzzleText), nameof(DogText))]
    private QrMenuStatsDto? _data;

    [ObservableProperty] private string? _message;
    [ObservableProperty] private QrReportChoice<Guid?>? _selectedCategory;
    [ObservableProperty] private QrReportChoice<(int From, int To)?>? _selectedHour;

    /// <summary>Filtre değişiminde sessiz tazelemenin görevi.</summary>
    internal Task? PendingReload { get; private set; }

    public ObservableCollection<QrStatsRow> Rows { get; } = new();
    public ObservableCollection<QrSuggestionRow> Suggestions { get; } = new();

    public bool NoData => Data is not null && !Data.HasStats;
    /// <summary>
    /// Sold quantity shows up to three decimals, so 12.5 appears as "12,5".
    /// </summary>
    public string? TotalsText => Data is null ? null
        : $"{Data.TotalViews:N0} görüntülenme · {Data.TotalClicks:N0} tıklama · {Data.TotalSold.ToString("0.###", Tr)} satış · {Money.Format(Data.TotalNetSales, Data.Currency)}";
    public string? UpdatedText => Data?.StatsUpdatedAt is { } u ? $"İstatistik güncellemesi: {u.ToLocalTime():dd.MM.yyyy HH:mm}" : null;
    /// <summary>
    /// When engineering data is available this shows the threshold and the average unit
    /// contribution (a threshold of 70 gives "Popülerlik eşiği %70"); otherwise it shows the
    /// server's reason.
    /// </summary>
    public string? EngineeringText => Data?.MenuEngineering is { } engineering
        ? (engineering.Available
            ? "Popülerlik eşiği %" + engineering.PopularityThresholdPercent.ToString("0.##", Tr) +
              " · ortalama birim katkı " + Money.Format(engineering.AverageUnitProfit, Data!.Currency)
            : engineering.UnavailableReason)
        : null;
    public string StarText => $"Yıldız: {Data?.MenuEngineering.StarCount ?? 0}";
    public string PlowhorseText => $"At: {Data?.MenuEngineering.PlowhorseCount ?? 0}";
    public string PuzzleText => $"Bilmece: {Data?.MenuEngineering.PuzzleCount ?? 0}";
    public string DogText => $"Köpek: {Data?.MenuEngineering.DogCount ?? 0}";

    public Task LoadAsync(ExecReportFilter filter, CancellationToken ct) => LoadRangeAsync(filter.From, filter.To, ct);

    public async Task LoadRangeAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // An unavailable tab returns silently and keeps its previous Data.
        if (!IsAvailable) return;
        _from = from;
        _to = to;
        // The hour is read before waiting on the semaphore, while the category is read only after
        // the wait.
        var hour = SelectedHour?.Value;
        await _load.WaitAsync(ct);
        try
        {
            if (!_categoriesLoaded)
            {
                _categoriesLoaded = true;
                try
                {
                    var groups = await _ctx.Api.GetCategoriesAsync(ct);
                    foreach (var c in groups.Where(c => c.IsActive).OrderBy(c => c.SortOrder))
                        Categories.Add(new QrReportChoice<Guid?>(c.Id, c.Name));
                }
                catch (OperationCanceledException) { throw; }
                catch { _categoriesLoaded = false; } // geçici hatayı kalıcı sayma: sonraki yüklemede yeniden denenir
            }
            // For the night window this sends FromHour 23 and ToHour 6.
            var data = await _ctx.Api.GetQrMenuStatsAsync(
                new QrMenuStatsQuery { From = from, To = to, CategoryId = SelectedCategory?.Value, FromHour = hour?.From, ToHour = hour?.To }, ct);
            Apply(data);
        }
        finally { _load.Release(); }
    }

    /// <summary>
    /// Rows are sorted by views in descending order, with name breaking ties. Only suggestions
    /// whose order differs are listed. ProductId must be unique within Products, because
    /// ToDictionary throws on duplicates.
    /// </summary>
    internal void Apply(QrMenuStatsDto data)
    {
        Data = data;
        Rows.Clear();
        foreach (var row in data.Products.OrderByDescending(r => r.Views).ThenBy(r => r.Name))
            Rows.Add(new QrStatsRow(row, data.Currency));
        var names = data.Products.ToDictionary(p => p.ProductId, p => p.Name);
        Suggestions.Clear();
        foreach (var suggestion in data.Suggestions.Where(s => s.Changed))
            Suggestions.Add(new QrSuggestionRow(suggestion, names));
    }

    /// <summary>Filtre değişiminde kullanıcı beklemeden sonuçlar öncekinin üstüne biner.</summary>
    partial void OnSelectedCategoryChanged(QrReportChoice<Guid?>? value) => ReloadQuietly();
    partial void OnSelectedHourChanged(QrReportChoice<(int From, int To)?>? value) => ReloadQuietly();

    /// <summary>
    /// A fire-and-forget reload whose task is exposed through PendingReload for callers that need
    /// to await it; its errors surface in Message through Run.
    /// </summary>
    private void ReloadQuietly()
    {
        if (Data is null) return;
        PendingReload = Run(ct => LoadRangeAsync(_from, _to, ct));
    }

    [RelayCommand]
    private async Task ApplyOrderAsync(QrSuggestionRow? row)
    {
        // The steps are: confirm, send the order, mark the row applied, reload, then report.
        // Message is set after the reload because Run clears Message at its start; as a result, a
        // reload error is replaced by the success text.
        if (row is null || !CanApply) return;
        if (!await _ctx.Dialogs.ConfirmAsync("Önerilen sıra",
                Domain.QrRequestTexts.ApplyOrderConfirm(row.CategoryName, row.SuggestedNames),
                "Bu sırayı uygula", "Vazgeç")) return;
        if (!await Run(ct => _ctx.Api.ApplyQrMenuOrderAsync(
            new QrMenuApplyOrderRequest { CategoryId = row.Suggestion.CategoryId, ProductIds = row.Suggestion.SuggestedOrder.ToList() }, ct)))
            return;
        row.Applied = true;
        await Run(ct => LoadRangeAsync(_from, _to, ct));
        Message = "Sıra uygulandı; kasada ve QR menüde yeni sırayla görünür.";
    }

    /// <summary>
    /// Drops any "Filtre:" lines from the shell and appends one line built from this tab's filters.
    /// A chosen category X with the lunch window gives "Filtre: Kategori: X · Saat: Öğle (11–15)";
    /// with neither chosen it gives "Filtre: tümü".
    /// </summary>
    internal IReadOnlyList<string> FilterLines(IReadOnlyList<string> shell)
    {
        var list = shell.Where(l => !l.StartsWith("Filtre:", StringComparison.Ordinal)).ToList();
        var notes = new List<string>();
        if (SelectedCategory?.Value is not null) notes.Add("Kategori: " + SelectedCategory.Name);
        if (SelectedHour?.Value is not null) notes.Add("Saat: " + SelectedHour.Name);
        list.Add("Filtre: " + (notes.Count == 0 ? "tümü" : string.Join(" · ", notes)));
        return list;
    }

    public byte[] BuildPdf(ExecPdfContext context)
    {
        // The PDF can be built only after a load has set Data.
        var data = Data ?? throw new InvalidOperationException("Önce raporu yükleyin.");
        var pdf = new PdfReportBuilder(context.Brand, PdfTitle, FilterLines(context.FilterLines), context.GeneratedAt);
        // The click-rate subtitle is the percentage rounded to one place: 250 clicks on 1000 views
        // gives "%25 tıklama oranı". With zero views it is omitted, which avoids dividing by zero.
        pdf.Cards(new[]
        {
            new PdfCard("Görüntülenme", data.TotalViews.ToString("N0", Tr), null, null),
            new PdfCard("Tıklama", data.TotalClicks.ToString("N0", Tr),
                data.TotalViews == 0 ? null : "%" + Math.Round(data.TotalClicks * 100m / data.TotalViews, 1).ToString("0.#", Tr) + " tıklama oranı", null),
            new PdfCard("Satış (adet)", data.TotalSold.ToString("0.###", Tr), null, null),
            new PdfCard("Satış tutarı", Money.Format(data.TotalNetSales, data.Currency), null, null),
        });
        pdf.Paragraph("İstatistikler anonimdir: çerez, kişi ya da cihaz bilgisi tutulmaz; yalnız görüntülenme ve tıklama sayıları toplanır.", true);
        if (data.MenuEngineering.Available)
        {
            pdf.Heading("Menü mühendisliği");
            pdf.Quadrants(new[]
            {
                ("Yıldız", MenuEngineering.Description(MenuClass.Star), TopNames(MenuClass.Star), PdfTone.Good),
                ("Bilmece", MenuEngineering.Description(MenuClass.Puzzle), TopNames(MenuClass.Puzzle), PdfTone.Info),
                ("At", MenuEngineering.Description(MenuClass.Plowhorse), TopNames(MenuClass.Plowhorse), PdfTone.Warn),
                ("Köpek", MenuEngineering.Description(MenuClass.Dog), TopNames(MenuClass.Dog), PdfTone.Bad),
            });

            // Up to eight product names per class, taken by sold quantity in descending order.
            IReadOnlyList<string> TopNames(MenuClass cls) => data.Products.Where(p => p.Class == cls)
                .OrderByDescending(p => p.SoldQuantity).Take(8).Select(p => p.Name).ToList();
        }
        else if (data.MenuEngineering.UnavailableReason is { } reason)
            pdf.Callout(reason, PdfTone.Info);

        pdf.Heading("Ürünler");
        // Conversion shows a dash when a product has no clicks, and the class shows a dash for
        // Unknown. The message argument is what the table shows when there are no products.
        pdf.Table(
            new[]
            {
                new PdfColumn("Ürün", 3), new PdfColumn("Kategori", 2), new PdfColumn("Görüntülenme", 1.4, PdfAlign.Right),
                new PdfColumn("Tıklama", 1.2, PdfAlign.Right), new PdfColumn("Satış", 1, PdfAlign.Right),
                new PdfColumn("Dönüşüm", 1.2, PdfAlign.Right), new PdfColumn("Sınıf", 1.2),
            },
            data.Products.OrderByDescending(p => p.Views)
                .Select(p => new[]
                {
                    p.Name, p.CategoryName, p.Views.ToString("N0", Tr), p.Clicks.ToString("N0", Tr),
                    p.SoldQuantity.ToString("0.###", Tr),
                    p.Clicks == 0 ? "—" : "%" + p.ConversionPercent.ToString("0.#", Tr),
                    p.Class == MenuClass.Unknown ? "—" : MenuEngineering.Name(p.Class),
                }),
            "Bu aralıkta QR menü istatistiği yok. Menü yayında ve misafirler menüyü açtıkça veriler (saatte bir) gelir.",
            17);

        // Suggestion product IDs are mapped back to names; an ID missing from Products prints as
        // "?".
        var names = data.Products.ToDictionary(p => p.ProductId, p => p.Name);
        var suggestions = data.Suggestions.Where(s => s.Changed).ToList();
        if (suggestions.Count > 0)
        {
            pdf.Heading("Sıralama önerisi");
            foreach (var s in suggestions)
                pdf.Paragraph(s.CategoryName + ": " + string.Join(" › ", s.SuggestedOrder.Select(id => names.GetValueOrDefault(id, "?"))));
        }
        return pdf.Build();
    }

    /// <summary>
    /// Work always receives CancellationToken.None, so it cannot be cancelled from here. An
    /// ApiException message is shown as it is, any other error gets a prefix, and
    /// OperationCanceledException still propagates to the caller.
    /// </summary>
    private async Task<bool> Run(Func<CancellationToken, Task> work)
    {
        try
        {
            Message = null;
            await work(CancellationToken.None);
            return true;
        }
        catch (ApiException ex) { Message = ex.Message; return false; }
        catch (Exception ex) when (ex is not OperationCanceledException) { Message = "İşlem yapılamadı: " + ex.Message; return false; }
    }
}
