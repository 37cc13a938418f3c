using System;

namespace Galvotec.Pos.Contracts.Reports;

/// <summary>
/// Urun satis raporu sorgusu: tarih araligi, kategori/urun filtreleri, arama, gruplama, siralama ve limit.
/// </summary>
public sealed record ProductSalesQuery
{
    /// <summary>Baslangic tarihi (dahil).</summary>
    public DateOnly? From { get; init; }

    /// <summary>Bitis tarihi (dahil).</summary>
    public DateOnly? To { get; init; }

    /// <summary>Kategori filtresi.</summary>
    public System.Guid? CategoryId { get; init; }

    /// <summary>Arama metni.</summary>
    public string? Search { get; init; }

    /// <summary>Garson (siparis sahibi) filtresi.</summary>
    public System.Guid? UserId { get; init; }

    /// <summary>Siparis tipi filtresi.</summary>
    public OrderType? OrderType { get; init; }

    /// <summary>Salon/Alan filtresi.</summary>
    public System.Guid? AreaId { get; init; }

    /// <summary>Gruplama seviyesi.</summary>
    public ProductSalesGrouping GroupBy { get; init; }

    /// <summary>Siralama kriteri.</summary>
    public ProductSalesSort Sort { get; init; }

    /// <summary>Artan siralama (varsayilan: azalan).</summary>
    public bool Ascending { get; init; }

    /// <summary>Limit. Bos ise limit yok.</summary>
    public int? Top { get; init; }

    /// <summary>Ayrintili (detay) mod.</summary>
    public bool Detail { get; init; }

    /// <summary>Herhangi bir filtre, gruplama, siralama, limit ya da detay secilmisse genisletilmis moddur.</summary>
    public bool IsExtended
        => Detail
        || CategoryId is not null
        || !string.IsNullOrWhiteSpace(Search)
        || UserId is not null
        || OrderType is not null
        || AreaId is not null
        || GroupBy != default
        || Sort != default
        || Ascending
        || Top is > 0;
}

/// <summary>Rapor donemi: baslangic, bitis ve etiket.</summary>
public sealed record ProductSalesPeriodDto(System.DateOnly Start, System.DateOnly End, string Label);
