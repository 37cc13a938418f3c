/*
 * Immutable records holding preformatted text and flags: one type for item lines, one for labeled
 * amounts.
 */
namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// Quantity and amount arrive as text; IsWeighed and IsTimeCharge default to false when omitted.
/// </summary>
public sealed record CustomerDisplayRow(
string Name,
string Detail,
string QuantityText,
string AmountText,
bool IsComplimentary,
bool IsNew,
bool IsWeighed = false,
bool IsTimeCharge = false)
{
}

public sealed record CustomerDisplayAmountRow(string Label, string AmountText, bool IsStrong = false);
