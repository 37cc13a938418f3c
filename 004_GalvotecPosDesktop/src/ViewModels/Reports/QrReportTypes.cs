/*
 * Turns QR menu report data into rows that are ready for display. QrStatsRow wraps one product's
 * statistics and formats its numbers with the Turkish culture and the currency passed in.
 * QrSuggestionRow wraps one category's sort suggestion and turns its product ids into names using
 * the given dictionary. It also exposes an observable Applied flag. QrReportChoice pairs a
 * selectable value with its display name.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Reports;

/// <summary>QR raporunun seçim listelerinde bir seçenek.</summary>
public sealed record QrReportChoice<T>(T Value, string Name);

/// <summary>Tabloda tek satır.</summary>
public sealed class QrStatsRow
{
    /// <summary>
    /// Currency code from the constructor, used only when formatting Sales.
    /// </summary>
    private readonly string currency;

    public QrStatsRow(QrMenuStatsProductRow r, string currency)
    {
        this.currency = currency;
        Row = r;
    }

    public QrMenuStatsProductRow Row { get; }

    public string Name => Row.Name;
    public string Category => Row.CategoryName;
    public int Views => Row.Views;
    public int Clicks => Row.Clicks;
    /// <summary>
    /// The tr-TR culture uses a comma as the decimal separator, so 12.34 shows as "%12,3" and 12.0
    /// shows as "%12".
    /// </summary>
    public string ClickRate => "%" + Row.ClickRatePercent.ToString("0.#", Tr);
    /// <summary>
    /// Shows up to three decimals, so 2.5 becomes "2,5" and 3 becomes "3".
    /// </summary>
    public string Sold => Row.SoldQuantity.ToString("0.###", Tr);

    /// <summary>Tıklanmamış üründe dönüşüm oranı gösterilmez.</summary>
    public string Conversion => Row.Clicks == 0 ? "—" : "%" + Row.ConversionPercent.ToString("0.#", Tr);

    public string Sales => Money.Format(Row.NetSales, currency);

    /// <summary>Ham engineering enum'u değil, kullanıcı-dostu metin.</summary>
    public string ClassText => Row.Class == MenuClass.Unknown ? "—" : QrRequestTexts.ClassName(Row.Class);

    public string ClassHint => MenuEngineering.Description(Row.Class);

    public MenuClass Class => Row.Class;

    /// <summary>Şu anki sıra; öneri farklıysa ok ile önerilen sıra da yan yana.</summary>
    public string RankText => Row.CurrentRank == Row.SuggestedRank
        ? Row.CurrentRank.ToString(Tr)
        : $"{Row.CurrentRank} → {Row.SuggestedRank}";

    /// <summary>
    /// Looked up once and shared by every formatter in the class.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
}

/// <summary>
/// Kategori başına sıralama önerisi; uygulanıp uygulanmadığı ayrıca izlenir.
/// </summary>
public sealed partial class QrSuggestionRow : ObservableObject
{
    /// <summary>
    /// Maps product ids to display names; OrderText and SuggestedNames both read it.
    /// </summary>
    private readonly IReadOnlyDictionary<Guid, string> names;

    public QrSuggestionRow(QrMenuSortSuggestion s, IReadOnlyDictionary<Guid, string> names)
    {
        this.names = names;
        Suggestion = s;
    }

    public QrMenuSortSuggestion Suggestion { get; }

    /// <summary>
    /// The generated Applied property raises change notifications, so the view refreshes when the
    /// flag is set.
    /// </summary>
    [ObservableProperty] private bool _applied;

    public string CategoryName => Suggestion.CategoryName;
    public bool Changed => Suggestion.Changed;

    /// <summary>
    /// Ids not found in the names dictionary appear as "?" instead of throwing.
    /// </summary>
    public string OrderText => string.Join("  ›  ",
        Suggestion.SuggestedOrder.Select(id => names.GetValueOrDefault(id, "?")));

    public string Reason => Suggestion.Reason;

    /// <summary>Önerilen sıradaki ürün adları.</summary>
    public IReadOnlyList<string> SuggestedNames => Suggestion.SuggestedOrder
        .Select(id => names.GetValueOrDefault(id, "?")).ToList();
}
