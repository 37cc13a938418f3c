/*
 * Records pairing a bulk station mode or rounding value with its display label.
 */
using Galvotec.Pos.Contracts.Menu;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed record BulkStationModeChoice(ProductBulkStationMode Mode, string Label);
public sealed record BulkRoundChoice(decimal Value, string Label);
