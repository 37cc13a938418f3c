namespace Galvotec.Pos.Contracts.Loyalty;

/// <summary>
/// Broj i ukupan priliv pultnih uplata jednog dana (poništene se navode posebno i ne ulaze u čiste brojke).
/// </summary>
public sealed record CounterTopUpSummaryDto(
    int Count,
    decimal Cash,
    decimal Card,
    int VoidCount,
    decimal VoidedCash,
    decimal VoidedCard,
    decimal NetCash,
    decimal NetCard,
    int UnresolvedCount);

/// <summary>
/// Usklađivanje pultnih uplata jednog dana između lokalnog i cloud zapisa (§10, samo prikaz —
/// nikad se sami ne otpisuju ni dopunjuju razlike — ciljni koncept, "Reconciliation: V2 feature").
/// `null` `Matches` znači da je slaganje nejasno jer jedna strana nije povezana ili nema podataka.
/// </summary>
public sealed record LoyaltyCounterTopUpReconciliationDto(
    DateOnly Date,
    CounterTopUpSummaryDto Local,
    CounterTopUpSummaryDto Cloud,
    bool? Matches,
    string Note);
