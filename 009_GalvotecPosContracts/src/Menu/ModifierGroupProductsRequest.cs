using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Menu;

/// <summary>
/// Seçenek grubunun bağlı ürünlerini toplu DEĞİŞTİRME isteği.
/// </summary>
public sealed record ModifierGroupProductsRequest
{
    /// <summary>
    /// The whole linked set is replaced; an empty list unlinks every product.
    /// </summary>
    [CountRange(0, 2000)]
    public List<Guid> ProductIds { get; init; } = new();
}
