using System;

namespace Galvotec.Pos.Core.Orders;

/// <summary>
/// Satir bazinda miktar secimi. Quantity null ise satirin tamami secilir.
/// </summary>
public sealed record LineSelection(Guid LineId, decimal? Quantity = null);
