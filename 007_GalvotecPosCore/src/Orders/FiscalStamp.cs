/*
 * Holds one receipt's fiscal identifiers; the Z number, single card, card list, sale key and sale
 * number may be null.
 */
using System.Collections.Generic;

namespace Galvotec.Pos.Core.Orders;

public sealed record FiscalStamp(string ReceiptNo, int? ZNo, string EkuNo, CardStamp? Card = null, IReadOnlyList<CardStamp>? Cards = null, string? SaleKey = null, string? SaleNumber = null);
