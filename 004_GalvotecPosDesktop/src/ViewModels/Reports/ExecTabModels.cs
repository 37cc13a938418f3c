using CommunityToolkit.Mvvm.ComponentModel;

using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Domain.Pdf;
using Galvotec.Pos.Desktop.Services;

using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop.ViewModels.Reports;

/// <param name="Label">Ölçütün adı ("Cirom")</param>
/// <param name="Value">Ölçüt değeri ("12.450,00 TL")</param>
/// <param name="Delta">"▲ %12,4" gibi önceki döneme göre değişim (null ise gösterilmez)</param>
/// <param name="DeltaTone">İyi/kötü/nötr — renk için</param>
/// <param name="Hint">Ölçütün altında küçük açıklama</param>
public sealed record ExecKpiCard(
    string Label, string Value, string? Delta = null, ExecTone DeltaTone = ExecTone.Neutral, string? Hint = null);

/// <summary>
/// Tüm sekmelerin sahip olduğu ortak durum: filtre çubuğu, yükleniyor/veri yok
/// geçişleri ve PDF üretimi. Sekme ViewModel'ları bundan türer; sekmeye özel
/// veriyi alt sınıfın kendi özelliklerinde tutar.
/// </summary>
public abstract partial class ExecTabBase : ObservableObject, IExecReportTab
{
    /// <summary>
    /// Fixed Turkish culture so grouping and decimal marks (12.450,5) do not follow the machine's
    /// culture.
    /// </summary>
    protected static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    [ObservableProperty]
    private bool _hasData;

    [ObservableProperty]
    private bool _isEmpty;

    /// <summary>Backend'den gelen DTO'larda para birimi yok; PoS varsayılanı TL.</summary>
    protected string Currency { get; set; } = "TRY";

    protected ExecTabBase(PageContext ctx, ILicenseState? license)
    {
        Ctx = ctx;
        License = license;
        if (license is not null)
            license.PropertyChanged += (_, e) =>
            {
                // The license raises its own change events; IsAvailable is computed, so it is
                // re-announced here when modules or state change.
                if (e.PropertyName is nameof(ILicenseState.Modules) or nameof(ILicenseState.State))
                    OnPropertyChanged(nameof(IsAvailable));
            };
    }

    protected PageContext Ctx { get; }

    protected ILicenseState? License { get; }

    public virtual string Title => ExecReportTexts.TabTitle(Key);

    public abstract ExecReportTab Key { get; }

    /// <summary>PDF belgesinin başlığı.</summary>
    public abstract string PdfTitle { get; }

    /// <summary>Mali sekmelerde karşılaştırma anlamsız (Z'ler zaten dönemsel).</summary>
    public virtual bool SupportsCompare => true;

    public virtual bool SupportsGranularity => false;

    public virtual bool SupportsExtraFilters => true;

    public virtual bool IsAvailable =>
        Ctx.Session.Has(Permission.ViewReports) && HasModule(LicensedModule.AdvancedReports);

    /// <summary>
    /// With no license state given, every module counts as licensed.
    /// </summary>
    protected bool HasModule(LicensedModule module) => License?.HasModule(module) ?? true;

    public ExecReportFilter? LoadedFilter { get; protected set; }
    public string M(decimal v) => Money.Format(v, Currency);
    public static string N(decimal v) => v.ToString("#,0.##", Tr);
    public static string N(double v) => v.ToString("#,0.#", Tr);
    public static string N(int v) => v.ToString("#,0", Tr);
    public static string P(decimal v) => "%" + v.ToString("0.0", Tr);
    /// <summary>
    /// Rounds to whole minutes before splitting, so 59.6 becomes "1 sa 0 dk" rather than "0 sa 60
    /// dk"; values under 60 stay as plain minutes, e.g. 59.4 gives "59 dk".
    /// </summary>
    public static string Minutes(double v) => v >= 60 ? $"{(int)(Math.Round(v) / 60)} sa {(int)(Math.Round(v) % 60)} dk" : $"{Math.Round(v):0} dk";

    /// <summary>"▲ %12,4" biçimi; iyi yön (düşüş iyiyse) renklendirme için.</summary>
    public static (string? Text, ExecTone Tone) Delta(decimal current, decimal? previous, bool lowerIsBetter = false)
    {
        // When no percentage can be derived from the previous value, no delta text is shown and
        // the tone is Neutral.
        if (ReportPeriods.DeltaPercent(current, previous) is not { } d) return (null, ExecTone.Neutral);
        // XOR flips the tone when a fall is the good direction: with lowerIsBetter, a rise is Bad
        // and a fall is Good. Zero change is always Neutral.
        var tone = d == 0 ? ExecTone.Neutral : (d > 0) ^ lowerIsBetter ? ExecTone.Good : ExecTone.Bad;
        // The arrow carries the sign, so the number is shown as an absolute value: -12.44 becomes
        // "▼ %12,4".
        return ((d > 0 ? "▲ " : d < 0 ? "▼ " : "= ") + "%" + Math.Abs(d).ToString("0.0", Tr), tone);
    }

    public static PdfTone PdfToneOf(ExecTone t) => t switch
    {
        ExecTone.Good => PdfTone.Good,
        ExecTone.Bad => PdfTone.Bad,
        ExecTone.Warn => PdfTone.Warn,
        _ => PdfTone.Neutral,
    };

    public abstract Task LoadAsync(ExecReportFilter filter, CancellationToken ct);

    public abstract byte[] BuildPdf(ExecPdfContext context);

}

/// <summary>PDF üretimi için kabuğun sekmeye verdiği bağlam (marka + filtre özeti + zaman).</summary>
public sealed record ExecPdfContext(
    PdfBranding Brand, IReadOnlyList<string> FilterLines, DateTimeOffset GeneratedAt);
