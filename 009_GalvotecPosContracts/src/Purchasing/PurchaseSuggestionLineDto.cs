using System;
using Galvotec.Pos.Contracts.Inventory;

namespace Galvotec.Pos.Contracts.Purchasing;

/// <summary>
/// Egy tételre VONATKOZÓ rendelési sor (preset az UI-on).
/// </summary>
public sealed record PurchaseSuggestionLineDto(
    Guid StockItemId,
    string Name,
    string Code,
    string Group,
    StockUnit Unit,
    decimal OnHand,
    decimal InTransit,
    decimal? MinQuantity,
    StockLevelStatus Status,
    decimal DailyDemand,
    DateOnly? EstimatedDepletionDate,
    Guid? SupplierId,
    string? SupplierName,
    PurchaseSuggestionDto? Suggestion,
    /// <summary>Az aktuálisan kitöltött rendelési mennyiség (Eredeti javaslat vagy kézi szerkesztés).</summary>
    decimal DraftQuantity,
    /// <summary>A Draft mennyiségének mértékegysége (tipikusan = <see cref="Unit"/>).</summary>
    StockUnit? DraftUnit,
    /// <summary>A Draft-hoz választott inventár egység conversion-ja.</summary>
    Guid? DraftConversionId,
    /// <summary>
    /// A Draft mennyiség emberbarát címkéje, pl. "10 doboz (~ 100 db)".
    /// </summary>
    string? DraftUnitLabel,
    /// <summary>
    /// Utolsó fogadott nettó egységár. null ha nincs előzménye.
    /// </summary>
    decimal? LastUnitPrice,
    /// <summary>Utolsó fogadott ÁFA%. null ha nincs előzménye.</summary>
    decimal? LastVatRate);
