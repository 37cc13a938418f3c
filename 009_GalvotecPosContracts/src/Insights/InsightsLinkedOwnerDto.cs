namespace Galvotec.Pos.Contracts.Insights;

/// <summary>Single owner-link row returned to the local UI (join on Cloud response).</summary>
public sealed record InsightsLinkedOwnerDto(
    Guid LinkId,
    string OwnerDisplayName,
    string OwnerEmailMasked,
    string Scope,
    string Via,
    DateTimeOffset CreatedAt);
