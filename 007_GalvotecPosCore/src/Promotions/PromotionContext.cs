using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Core.Promotions;

/// <summary>Tek bir değerlendirmeye ait siparişteki bir satırın değer görünümü.</summary>
public sealed record PromotionLineInput
{
    /// <summary>Siparişteki satırın kimliği.</summary>
    public Guid LineId { get; init; }

    /// <summary>Satır numarası.</summary>
    public int LineNo { get; init; }

    /// <summary>Ürün kimliği.</summary>
    public Guid ProductId { get; init; }

    /// <summary>Ürünün kategorisi; boş olabilir.</summary>
    public Guid? CategoryId { get; init; }

    /// <summary>Ürün adı.</summary>
    public string ProductName { get; init; } = string.Empty;

    /// <summary>Satır miktarı.</summary>
    public decimal Quantity { get; init; }

    /// <summary>Satırın birim fiyatı.</summary>
    public decimal UnitPrice { get; init; }

    /// <summary>Satırın eklenme zamanı.</summary>
    public DateTimeOffset AddedAt { get; init; }

    /// <summary>Satıra uygulanmış manuel indirim tutarı.</summary>
    public decimal ManualDiscountAmount { get; init; }

    /// <summary>Satır ikram edilmişse true.</summary>
    public bool IsComplimentary { get; init; }

    /// <summary>Satır kilitliyse true.</summary>
    public bool IsLocked { get; init; }

    /// <summary>Satıra daha önce yazılmış kampanya tutarı.</summary>
    public decimal LockedPromotionAmount { get; init; }
}

/// <summary>Bir değerlendirme sırasında kural motoru için kararlı, saf görünüm.</summary>
public sealed record PromotionContext
{
    /// <summary>Değerlendirmenin dayandığı an.</summary>
    public DateTimeOffset Now { get; init; }

    /// <summary>Siparişin açılış anı.</summary>
    public DateTimeOffset OrderOpenedAt { get; init; }

    /// <summary>Sipariş türü.</summary>
    public OrderType OrderType { get; init; } = OrderType.TakeAway;

    /// <summary>Şube kodu.</summary>
    public string BranchCode { get; init; } = string.Empty;

    /// <summary>Siparişin satırları.</summary>
    public IReadOnlyList<PromotionLineInput> Lines { get; init; } = Array.Empty<PromotionLineInput>();

    /// <summary>Siparişte manuel indirim var mı.</summary>
    public bool HasManualOrderDiscount { get; init; }

    /// <summary>Girilen kupon kodunun bağlı olduğu kural; yoksa null.</summary>
    public Guid? CouponPromotionId { get; init; }

    /// <summary>Girilen kupon kodu; yoksa null.</summary>
    public string? CouponCode { get; init; }

    /// <summary>Siparişte personel seçili mi.</summary>
    public bool HasStaff { get; init; }

    /// <summary>O gün aynı personel için bu kampanyanın kullandırdığı tutar.</summary>
    public decimal StaffUsedAmountToday { get; init; }

    /// <summary>O gün aynı personel için kampanyanın kaç kez kullanılmış olduğu.</summary>
    public int StaffUsesToday { get; init; }

    /// <summary>Müşterinin sadakat üyeliği var mı.</summary>
    public bool IsLoyaltyMember { get; init; }

    /// <summary>Siparişe müşteri girilmiş mi.</summary>
    public bool HasCustomer { get; init; }

    /// <summary>Müşterinin bu adisyondan önceki sipariş sayısı.</summary>
    public int CustomerPreviousOrders { get; init; }

    /// <summary>Bu değerlendirmede atlanacak kampanyaların kimlikleri.</summary>
    public IReadOnlySet<Guid> SuppressedPromotionIds { get; init; } = new HashSet<Guid>();

    /// <summary>Kampanya kimliğine göre o gün bugüne kadarki kullanım sayıları.</summary>
    public IReadOnlyDictionary<Guid, int> UsesToday { get; init; } = new Dictionary<Guid, int>();
}
