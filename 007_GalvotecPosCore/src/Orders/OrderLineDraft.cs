using System;
using System.Collections.Generic;
using Galvotec.Pos.Core.Menu;

namespace Galvotec.Pos.Core.Orders;

/// <summary>
/// Order pozisyonunun beklenen uye/portiyon bilgisiyle ornek olusturmak icin kullanilan taslak.
/// TaxRatePercent OrderLine bazinda dondurulur.
/// </summary>
public sealed record OrderLineDraft(
    Guid ProductId,
    string ProductName,
    Guid? PortionId,
    string? PortionName,
    decimal UnitPrice,
    decimal TaxRatePercent,
    decimal Quantity,
    IReadOnlyList<OrderLineModifierDraft> Modifiers,
    string? Note,
    int? GuestNo,
    string KitchenStation,
    string? ExtraStations = null);
