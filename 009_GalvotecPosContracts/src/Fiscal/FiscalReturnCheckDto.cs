using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.Fiscal;

/// <summary>
/// Domaine: reste remboursable d'une vente fiscale.
/// </summary>
public sealed record FiscalReturnCheckDto(
    Guid OrderId,
    bool Allowed,
    string? BlockCode,
    string? BlockReason,
    IReadOnlyList<ReturnableLineDto> Lines,
    decimal RemainingCash,
    decimal RemainingCard,
    decimal RemainingMealCard,
    decimal ReturnedTotal);
