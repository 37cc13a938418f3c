/*
 * Immutable records that describe unclosed sales held on a fiscal device, each with its total,
 * payment flag, items and text.
 */
namespace Galvotec.Pos.Contracts.Connections;

/// <summary>An unclosed sale pending on a fiscal device.</summary>
public sealed record FiscalPendingSaleDto(
    string SaleNumber,
    string OrderNo,
    decimal Total,
    bool PaymentTaken,
    bool FromLokmo,
    IReadOnlyList<string> Items,
    string Text);

/// <summary>
/// Wraps the sale list with separate Supported and Success flags and a Message string.
/// </summary>
public sealed record FiscalPendingSalesDto(
    bool Supported,
    bool Success,
    string Message,
    IReadOnlyList<FiscalPendingSaleDto> Sales);
