/*
 * Loads and displays the purchase analysis for one stock card. ShowAsync fetches a
 * PurchaseInsightDto for the current Days window. Apply turns it into history rows, consumption
 * boxes, chart bars and notes, then sets Insight last. OnInsightChanged then raises change
 * notifications for every computed text property, and a shared CancellationTokenSource ensures
 * only the most recent load updates the panel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Stock;

/// <summary>
/// "Stok Kartı"nın Satın Alma sekmesi: tek stok kartının satın alma geçmişi, son 15/30 gün tüketimi,
/// günlük tüketim grafiği, tahmin ve sipariş önerisi.
/// </summary>
public sealed partial class PurchaseAssistantItemPanelViewModel : ObservableObject
{
    private readonly IPosApi _api;
    private readonly IErrorHandler _errors;
    private readonly ISessionContext _session;
    /// <summary>
    /// Token source of the most recent load. Each new load or Clear cancels it, and ShowAsync
    /// compares it by reference to tell whether its own call is still the current one.
    /// </summary>
    private CancellationTokenSource? _cts;

    public PurchaseAssistantItemPanelViewModel(IPosApi api, IErrorHandler errors, ISessionContext session)
    {
        _api = api;
        _errors = errors;
        _session = session;
    }

    /// <summary>Analiz penceresi (gün): 30/60/90.</summary>
    public static IReadOnlyList<int> DayChoices { get; } = [30, 60, 90];

    /// <summary>
    /// Null means no card is selected. Refresh and a change of Days then do nothing.
    /// </summary>
    [ObservableProperty]
    private Guid? _stockItemId;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private bool _messageIsError;

    /// <summary>
    /// Any change reloads the selected card through OnDaysChanged.
    /// </summary>
    [ObservableProperty]
    private int _days = 60;

    /// <summary>
    /// Assigned last in Apply, so the lists are already filled when the dependent texts are
    /// re-read.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasData))]
    private PurchaseInsightDto? _insight;

    /// <summary>
    /// Replaced with a new list on each load instead of being mutated, so bindings see one property
    /// change.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<PurchaseHistoryRow> _purchases = [];

    [ObservableProperty]
    private ConsumptionBox? _last15;

    [ObservableProperty]
    private ConsumptionBox? _last30;

    [ObservableProperty]
    private IReadOnlyList<ConsumptionBar> _bars = [];

    [ObservableProperty]
    private IReadOnlyList<string> _notes = [];

    public bool HasData => Insight is not null;

    /// <summary>Satın alma talebi önerilmiyorsa (<c>SuggestedQuantity = 0</c>) düğme pasif.</summary>
    public bool CanCreateDraft => _session.Has(Permission.StockManage) && Insight is { Suggestion.SuggestedQuantity: > 0 };

    public string Title => Insight?.Name ?? "Satın Alma Asistanı";
    public string OnHandText => Insight is { } i ? PurchaseAssistantTexts.Quantity(i.OnHand, i.Unit) : "—";
    public string InTransitText => Insight is { InTransit: > 0 } i ? "Yolda " + PurchaseAssistantTexts.Quantity(i.InTransit, i.Unit) : "";
    public string MinText => Insight?.MinQuantity is { } min ? "En az " + PurchaseAssistantTexts.Quantity(min, Insight.Unit) : "En az stok tanımsız";
    public string? StatusBadge => Insight is { } i ? StockTexts.Badge(i.Status) : null;
    public string SupplierText => Insight?.SupplierName ?? "Tedarikçisiz";
    public string RhythmText => PurchaseAssistantTexts.Rhythm(Insight?.RhythmDays);
    public string TypicalText => Insight?.TypicalPurchaseQuantity is { } t ? "Tipik alım " + PurchaseAssistantTexts.Quantity(t, Insight.Unit) : "Tipik alım —";
    public string DepletionText => Insight is { } i ? PurchaseAssistantTexts.Depletion(i.EstimatedDepletionDate, i.DaysOfCover, i.AsOf) : "";
    /// <summary>
    /// False when DaysOfCover is null. For example, 2 days of cover gives true and 3 gives false.
    /// </summary>
    public bool DepletionSoon => Insight?.DaysOfCover is { } days && days <= 2;

    public string ForecastText
    {
        get
        {
            if (Insight is not { } i) return "";
            var f = i.Forecast;
            var parts = new List<string> { "Günlük tahmin " + PurchaseAssistantTexts.Quantity(f.DailyDemand, i.Unit) };
            // Only the largest weekday factor is shown, not the whole set.
            if (f.WeekdayApplied) parts.Add("en yoğun gün ×" + PurchaseAssistantTexts.Quantity(f.WeekdayFactors.Max()));
            if (f.SeasonApplied) parts.Add("mevsim ×" + PurchaseAssistantTexts.Quantity(f.SeasonMultiplier));
            if (f.DailyStdDev is { } sd) parts.Add("sapma ±" + PurchaseAssistantTexts.Quantity(sd));
            return string.Join(" · ", parts);
        }
    }

    public string SuggestedText => Insight is { } i ? PurchaseAssistantTexts.Suggested(i.Suggestion, i.Unit) : "";
    public string ReasonText => Insight?.Suggestion.Reason ?? "";
    public string ConfidenceText => Insight is { } i ? PurchaseAssistantTexts.Confidence(i.Suggestion.Confidence) : "";
    public ForecastConfidence? Confidence => Insight?.Suggestion.Confidence;

    /// <summary>
    /// Spells out how the suggestion was derived. For example, 30-day need 120 + safety 20 − on
    /// hand 50 − in transit 10 gives a raw quantity of 80. The in-transit term is omitted when it
    /// is zero.
    /// </summary>
    public string CalculationText => Insight is { } i
        ? $"{i.Suggestion.CoverageDays} günlük ihtiyaç {PurchaseAssistantTexts.Quantity(i.Suggestion.Need)} + güvenlik {PurchaseAssistantTexts.Quantity(i.Suggestion.SafetyStock)} − eldeki {PurchaseAssistantTexts.Quantity(i.OnHand)}"
          + (i.InTransit > 0 ? " − yolda " + PurchaseAssistantTexts.Quantity(i.InTransit) : "")
          + " = " + PurchaseAssistantTexts.Quantity(i.Suggestion.RawQuantity) + " " + PurchaseAssistantTexts.Unit(i.Unit)
        : "";

    /// <summary>
    /// Empty when the suggestion carries no estimated total, and the amount is always formatted as
    /// TRY.
    /// </summary>
    public string EstimatedTotalText => Insight?.Suggestion.EstimatedNetTotal is { } total
        ? "Tahmini " + Money.Format(total, "TRY") + " (KDV hariç)"
        : "";

    // --- Yükleme ---

    /// <summary>Seçilen stok kartının analizini getirir; kart değişince bu çağrılır.</summary>
    public Task ShowAsync(Guid stockItemId) => ShowAsync(stockItemId, keepMessage: false);

    /// <summary>
    /// keepMessage leaves an existing message visible during the reload instead of clearing it.
    /// </summary>
    private async Task ShowAsync(Guid stockItemId, bool keepMessage)
    {
        // Cancels any earlier load so that its result cannot overwrite this one.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();

        StockItemId = stockItemId;
        IsLoading = true;
        if (!keepMessage) Message = null;

        try
        {
            var insight = await _api.GetPurchaseInsightAsync(stockItemId, Days, cts.Token);
            // The API may still return after a newer call has cancelled this token, so the result
            // is dropped here in that case.
            if (cts.IsCancellationRequested) return;
            Apply(insight);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { /* yeni analiz geldi */ }
        catch (ApiException ex)
        {
            // On an API error the old analysis is removed, so stale figures are not shown beside
            // the error message.
            Insight = null;
            MessageIsError = true;
            Message = PurchaseAssistantTexts.Error(ex);
        }
        catch (Exception ex)
        {
            // Other failures go to the shared error handler, which leaves Insight and the lists as
            // they were.
            await _errors.HandleAsync(ex, nameof(PurchaseAssistantItemPanelViewModel));
        }
        finally
        {
            // Only the current load clears the busy flag; otherwise an older call finishing late
            // would hide the spinner of a newer one.
            if (ReferenceEquals(_cts, cts)) IsLoading = false;
        }
    }

    /// <summary>Listede seçim kalmayınca paneli boşaltır.</summary>
    public void Clear()
    {
        // Because _cts is cancelled but not replaced, the cancelled load's finally still matches
        // it by reference and resets IsLoading. Message is kept.
        _cts?.Cancel();
        StockItemId = null;
        Insight = null;
        Purchases = [];
        Bars = [];
        Last15 = Last30 = null;
        Notes = [];
    }

    internal void Apply(PurchaseInsightDto insight)
    {
        Purchases = insight.LastPurchases.Select(p => new PurchaseHistoryRow(p, insight.Unit)).ToList();

        Last15 = new ConsumptionBox("Son 15 gün", insight.Last15, insight.Unit);
        Last30 = new ConsumptionBox("Son 30 gün", insight.Last30, insight.Unit);

        // Sütun yüksekliği için bu seride "en yüksek gün".
        var max = insight.Series.Select(p => Math.Max(p.Total, p.LastYearTotal ?? 0)).DefaultIfEmpty(0).Max();
        // Heights are scaled to 0..1 against the highest of this year's and last year's daily
        // totals. For example, with max 8, a day with 4 gets 0.5. An empty or all-zero series
        // gives max 0, so every height becomes 0 and no division by zero occurs.
        Bars = insight.Series.Select(p => new ConsumptionBar(
            p.Date,
            p.Total,
            p.LastYearTotal,
            max > 0 ? Math.Round(p.Total / max, 4) : 0,
            p.LastYearTotal is { } ly && max > 0 ? Math.Round(ly / max, 4) : null,
            p.Observed,
            p.Date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday,
            PurchaseAssistantTexts.ShortDate(p.Date),
            PurchaseAssistantTexts.Date(p.Date) + ": " + PurchaseAssistantTexts.Quantity(p.Total, insight.Unit)
                + (p.Waste > 0 ? " (fire " + PurchaseAssistantTexts.Quantity(p.Waste) + ")" : "")
                + (p.LastYearTotal is { } v ? " · geçen yıl " + PurchaseAssistantTexts.Quantity(v) : ""))).ToList();

        // Yeni üründe eksik veri notları gösterilmez.
        var isNew = insight.Suggestion.Notes.Contains(ForecastNote.NewItem);
        // For a new item the missing-history notes (no consumption, no purchases, unknown rhythm)
        // are hidden; every other note is still shown.
        Notes = insight.Suggestion.Notes
            .Where(n => !(isNew && n is ForecastNote.NoConsumption or ForecastNote.NoPurchases or ForecastNote.RhythmUnknown))
            .Select(PurchaseAssistantTexts.Note)
            .ToList();

        // Setting Insight triggers OnInsightChanged, which refreshes every computed text at once.
        Insight = insight;
    }

    /// <summary>
    /// Reloads with the current Days value, and completes immediately when nothing is selected.
    /// </summary>
    [RelayCommand]
    private Task RefreshAsync()
        => StockItemId is { } id ? ShowAsync(id) : Task.CompletedTask;

    // --- Analiz penceresi değişince yeniden getir ---

    partial void OnDaysChanged(int value)
    {
        // Fire-and-forget is acceptable here because ShowAsync catches its own errors.
        if (StockItemId is { } id) _ = ShowAsync(id);
    }

    partial void OnInsightChanged(PurchaseInsightDto? value)
    {
        // The computed properties read Insight but have no backing fields, so each one must be
        // listed here to refresh in the view. A new computed property needs adding to this list;
        // HasData is notified by its attribute instead.
        foreach (var name in new[]
                 {
                     nameof(Title), nameof(OnHandText), nameof(InTransitText), nameof(MinText), nameof(StatusBadge),
                     nameof(SupplierText), nameof(RhythmText), nameof(TypicalText), nameof(DepletionText),
                     nameof(DepletionSoon), nameof(ForecastText), nameof(SuggestedText), nameof(ReasonText),
                     nameof(ConfidenceText), nameof(Confidence), nameof(CalculationText), nameof(EstimatedTotalText),
                     nameof(CanCreateDraft),
                 })
        {
            OnPropertyChanged(name);
        }
    }
}
