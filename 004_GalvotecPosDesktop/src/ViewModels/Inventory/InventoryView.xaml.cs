/*
 * Turns stock movements and cost corrections into ready-formatted rows for a stock card, so the
 * view binds to text rather than raw DTO fields.
 */
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;
/// <summary>Bir stok hareketinin karttaki ifadesi — ham veri yerine okunur metin.</summary>
public sealed record StockCardRow(
    DateTimeOffset At,
    string Title,
    string QuantityText,
    string PriceText,
    string Detail)
{
    /// <summary>Tarih — saat; TR biçiminde, dil bağlamı gerektirmez.</summary>
    public string WhenText => At.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Money.Turkish);

    /// <summary>
    /// A reversal gets " (geri alma)" in its title. The sign is chosen from the quantity: -3 shows
    /// as "−" plus the formatted 3, and zero also gets "−". Blank code, reason or user parts are
    /// dropped from Detail.
    /// </summary>
    internal static StockCardRow Of(StockMovementDto m) => new(
        m.OccurredAt,
        StockTexts.Of(m.Type) + (m.IsReversal ? " (geri alma)" : string.Empty),
        (m.Quantity > 0 ? "+" : "−") + StockUnits.FormatQuantity(Math.Abs(m.Quantity), m.Unit),
        StockUnits.FormatUnitCost(m.UnitCost, m.Unit),
        string.Join(" · ", new[] { m.DocumentCode, m.Reason, m.UserName }
            .Where(x => !string.IsNullOrWhiteSpace(x))));

    /// <summary>
    /// Quantity shows "—". Only the new cost goes through the caller-supplied unit formatter. The
    /// old cost is formatted as a plain TRY amount.
    /// </summary>
    internal static StockCardRow Of(StockCostChangeDto c, StockUnit unit) => new(
        c.At,
        "Geliş fiyatı düzeltildi",
        "—",
        Money.Format(c.OldCost, "TRY") + " → " + StockUnits.FormatUnitCost(c.NewCost, unit),
        c.UserName);
}
