namespace Galvotec.Pos.Contracts.Customers;

/// <summary>Detay ekranı ve düzenleme için tam müşteri adres kaydı.</summary>
public sealed record CustomerAddressDto(
    Guid Id,
    string Title,
    string AddressLine,
    string? District,
    string? City,
    string? Directions);
