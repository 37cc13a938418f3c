using System.Globalization;
using System.Text.RegularExpressions;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Server.Inventory;

namespace Galvotec.Pos.Server.Reporting;

/// <summary>
/// The Executive "Stock Cover" report: a PURE projection over the purchase suggestion lines
/// (time-to-stockout and take-this-much quantity). NO I/O.
/// </summary>
public static class ExecStockCover
{
    /// <summary>Culture used for quantity/number formatting.</summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Pattern removed from pack labels before they are shown.</summary>
    private static readonly Regex MulSpaced = new("\\s*×\\s*", RegexOptions.Compiled);

    /// <summary>
    /// Project ONE suggestion line to a row at <paramref name="today"/>.
    /// When the item has no usable burn rate, days-left is absent and
    /// <see cref="StockCoverRowDto.NoStockReason"/> carries the distinguishing reason.
    /// </summary>
    public static StockCoverRowDto Map(
        PurchaseSuggestionLineDto line, DateOnly today)
    {
        var coreUnit = InventoryMapping.ToCore(line.Unit);
        var baseSym = StockMath.Symbol(coreUnit);
        var s = line.Suggestion;

        // Days left stays null when there is no depletion date, and a null here is what marks a
        // row as having no burn data. An item at or below zero on hand shows 0 days even when its
        // depletion date lies ahead, and a date already past is also clamped to 0.
        int? daysLeft = null;
        if (line.EstimatedDepletionDate is { } dep)
            daysLeft = line.OnHand <= 0 ? 0
                : Math.Max(0, dep.DayNumber - today.DayNumber);
        var state = StockCoverRules.Classify(daysLeft);

        string? noStock = null;
        // The reason is set only when days left is unknown. A NoSaleHistory note takes precedence
        // over the general no-burn-rate reason.
        if (daysLeft is null)
            noStock = s.Notes.Contains(ForecastNote.NoConsumption)
                ? ExecDictionaryKeys.StockCoverNoSalesHistory
                : ExecDictionaryKeys.StockCoverNoBurnRate;

        string? packLabel = s.PackLabel is null ? null : MulSpaced.Replace(s.PackLabel, string.Empty);
        decimal? packCount = null;
        if (s.PackFactor is { } f && f > 0)
            packCount = Math.Round(line.OnHand / f, 2);

        string onHandText = Num(line.OnHand) + " " + baseSym;
        // The pack breakdown is skipped for negative stock, because flooring a negative value
        // would give a negative pack count. Example: 23 on hand with a factor of 10 shows "(2
        // label + 3)".
        if (s.PackFactor is { } factor && factor > 0 && packLabel is not null
                                        && line.OnHand >= 0)
        {
            var wholePacks = Math.Floor(line.OnHand / factor);
            onHandText += $" ({Num(wholePacks)} {packLabel} + {Num(line.OnHand - wholePacks * factor)})";
        }

        string takeText;
        // A suggested quantity of zero or less shows the stocked text instead of a quantity, even
        // when a pack count is present.
        if (s.SuggestedQuantity <= 0)
            takeText = ExecDictionaryKeys.StockCoverStocked;
        else if (s.SuggestedPacks is { } packs && packLabel is not null)
            takeText = $"{Num(packs)} {packLabel.ToLower(Inv)} ({Num(s.SuggestedQuantity)} {baseSym})";
        else
            takeText = Num(s.SuggestedQuantity) + " " + baseSym;

        return new StockCoverRowDto(
            line.StockItemId, line.Name, line.Group, line.Unit,
            line.OnHand, onHandText, packCount, packLabel,
            line.DailyDemand, daysLeft,
            daysLeft is null ? null : line.EstimatedDepletionDate,
            state, noStock,
            s.SuggestedQuantity, s.SuggestedPacks, takeText,
            line.DraftQuantity, line.DraftUnitLabel, line.DraftConversionId,
            line.SupplierId, line.SupplierName, s.EstimatedNetTotal);
    }

    /// <summary>Order rows: the named state block order, THEN days
    /// left ascending (unknown last within its block), then name (CURRENT
    /// culture) for the tie-break.</summary>
    public static IReadOnlyList<StockCoverRowDto> Order(
        IEnumerable<StockCoverRowDto> rows) => rows
        .OrderBy(r => (int)r.State)
        .ThenBy(r => r.DaysLeft ?? int.MaxValue)
        .ThenBy(r => r.Name, StringComparer.CurrentCulture)
        .ToList();

    /// <summary>A whole Stock Cover report from raw suggestion lines.</summary>
    public static StockCoverReportDto Report(
        DateOnly today, IEnumerable<PurchaseSuggestionLineDto> lines)
    {
        // Every line becomes exactly one row, so the total is rows.Count. The three counts below
        // are taken after mapping, so a row that Classify puts in another state counts in none of
        // them.
        var rows = Order(lines.Select(l => Map(l, today)));
        return new StockCoverReportDto(
            today, rows.Count,
            rows.Count(r => r.State == StockCoverState.Urgent),
            rows.Count(r => r.State == StockCoverState.Soon),
            rows.Count(r => r.State == StockCoverState.NoData),
            rows);
    }

    /// <summary>
    /// Values are rounded to two places first and then trimmed, so 2.50 shows as "2.5" and 3.00
    /// shows as "3".
    /// </summary>
    private static string Num(decimal v) => Math.Round(v, 2).ToString("0.##", Inv);
}
