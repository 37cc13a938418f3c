namespace Galvotec.Pos.Contracts.Fiscal;

/// <summary>
/// Domaine: totalise les retours et leur répartition par moyen de paiement.
/// </summary>
public sealed record FiscalReturnSummaryDto(int Count, decimal Amount, decimal Cash, decimal Card, decimal MealCard);
