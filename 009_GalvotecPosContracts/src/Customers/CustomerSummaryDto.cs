namespace Galvotec.Pos.Contracts.Customers;

/// <summary>Liste/arama sonucu için özet (telefon maskeli).</summary>
public sealed record CustomerSummaryDto(
    Guid Id,
    string Name,
    string? PhoneMasked,
    decimal AccountBalance,
    bool IsAccountEnabled);
