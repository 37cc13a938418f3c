using System.Text.Json.Serialization;

namespace Galvotec.Pos.Core.Promotions;

/// <summary>
/// "Hangi satırlara uygulanır?" — tüm menü mü, belirli ürünler mi, belirli
/// kategoriler mi; bir de açıkça dışarıda tutulan ürünler.
/// </summary>
public sealed record PromotionTarget
{
    public static PromotionTarget All { get; } = new() { AllProducts = true };

    public bool AllProducts { get; init; }
    public IReadOnlyList<Guid> ProductIds { get; init; } = [];
    public IReadOnlyList<Guid> CategoryIds { get; init; } = [];
    public IReadOnlyList<Guid> ExcludedProductIds { get; init; } = [];

    /// <summary>Hiçbir satırla eşleşmeyen hedef; doğrulamada kullanılır.</summary>
    [JsonIgnore]
    public bool IsEmpty => !AllProducts && ProductIds.Count == 0 && CategoryIds.Count == 0;

    /// <summary>
    /// Dışarıda tutulan ürün asla eşleşmez; aksi halde tüm menü, ürün ya da
    /// (verildiyse) <paramref name="categoryId"/> ile kategori eşleşmesi aranır.
    /// </summary>
    public bool Matches(Guid productId, Guid? categoryId)
    {
        // Exclusion is checked first, so it beats AllProducts and an included category.
        if (ExcludedProductIds.Contains(productId))
        {
            return false;
        }

        return AllProducts
               || ProductIds.Contains(productId)
               || (categoryId is { } c && CategoryIds.Contains(c));
    }

    public static PromotionTarget Products(params Guid[] ids) => new() { ProductIds = ids };
    public static PromotionTarget Categories(params Guid[] ids) => new() { CategoryIds = ids };
}
