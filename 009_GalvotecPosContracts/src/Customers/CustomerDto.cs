namespace Galvotec.Pos.Contracts.Customers;

/// <summary>Müşteri detay ekranı (adreslerle birlikte).</summary>
public sealed record CustomerDto(
    Guid Id,
    string Name,
    string? Phone,
    string? Email,
    string? Note,
    bool IsAccountEnabled,
    decimal AccountBalance,
    decimal? CreditLimit,
    bool IsActive,
    IReadOnlyList<CustomerAddressDto> Addresses);
