using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Floor;

/// <summary>Bir set menüsünün bileşen satırı: ürün (+ gerekirse porsiyon) ve
/// o bileşenden set fiyatına dahil kaç adet düşer (1k 1içecek → 1; 2k 2içecek → 2).</summary>
public sealed record SetMenuItemDto(
    Guid ProductId, Guid? PortionId, string ProductName, string? PortionName,
    decimal Quantity, decimal ListUnitPrice);

/// <summary>Set menü: kişi başı fiyat, etkinlik durumu ve bileşenleri.</summary>
public sealed record SetMenuDto(
    Guid Id, string Name, decimal PerPersonPrice, bool IsActive,
    IReadOnlyList<SetMenuItemDto> Items);

/// <summary>Set menü bileşen girdisi.</summary>
public sealed record SetMenuItemRequest
{
    /// <summary>
    /// NotEmptyGuid on both ids rejects Guid.Empty as a product or portion reference.
    /// </summary>
    [NotEmptyGuid] public Guid ProductId { get; init; }
    [NotEmptyGuid] public Guid? PortionId { get; init; }
    /// <summary>
    /// The lower bound is above zero, so every component adds at least a fraction of a unit;
    /// defaults to one unit per person.
    /// </summary>
    [Range(0.001, 99)] public decimal Quantity { get; init; } = 1m;
}

public sealed record SetMenuRequest
{
    [Required, StringLength(80, MinimumLength = 1)] public string Name { get; init; } = string.Empty;
    [Range(0.01, 1_000_000)] public decimal PerPersonPrice { get; init; }
    public bool IsActive { get; init; } = true;
    /// <summary>
    /// A set menu must list between 1 and 30 components; an empty list fails validation.
    /// </summary>
    [Required, CountRange(1, 30)] public List<SetMenuItemRequest> Items { get; init; } = new();
}
