using System;
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.Fiscal;

/// <summary>
/// Domaine: ligne de vente remboursable avec ce qui en a déjà été retourné.
/// </summary>
public sealed record ReturnableLineDto(
    Guid LineId,
    string Name,
    decimal Quantity,
    decimal Amount,
    decimal ReturnedQuantity,
    decimal ReturnedAmount)
{
    /// <summary>Quantité restante.</summary>
    [JsonIgnore]
    public decimal RemainingQuantity => Quantity - ReturnedQuantity;

    /// <summary>Montant remboursable.</summary>
    [JsonIgnore]
    public decimal RemainingAmount => Amount - ReturnedAmount;
}
