using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.Purchasing;

/// <summary>
/// Rendelési javaslatok szállítónkénti csoportosítása.
/// </summary>
public sealed record PurchaseSupplierGroupDto(
    Guid? SupplierId,
    string SupplierName,
    int LeadTimeDays,
    int ItemCount,
    decimal EstimatedNetTotal,
    decimal EstimatedGrossTotal,
    IReadOnlyList<PurchaseSuggestionLineDto> Lines);
