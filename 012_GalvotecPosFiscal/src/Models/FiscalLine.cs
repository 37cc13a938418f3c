namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// Fişe eklenecek tek bir ürün/satırı temsil eder.
/// </summary>
public sealed record FiscalLine
{
    /// <summary>Fişte görünen ürün adı.</summary>
    public required string Name { get; init; }

    /// <summary>Satılan miktar; varsayılan 1. Kesirli değer de girilebilir.</summary>
    public decimal Quantity { get; init; } = 1m;

    /// <summary>Birim fiyat.</summary>
    public required decimal UnitPrice { get; init; }

    /// <summary>KDV oranı (örn. 10 / 20).</summary>
    public required decimal VatRate { get; init; }

    /// <summary>Departman numarası; opsiyonel.</summary>
    public int? DepartmentNo { get; init; }

    /// <summary>Kategori etiketi (serbest alan).</summary>
    public string? Category { get; init; }

    /// <summary>Ölçü birimi ("ADET", "KG", "LT" vb.); varsayılan "ADET".</summary>
    public string? Unit { get; init; } = "ADET";

    /// <summary>
    /// İskonto bilgisini tutan alt nesne; yoksa null.
    /// </summary>
    public FiscalAdjustment? Discount { get; init; }

    /// <summary>Barkod; zorunlu değil.</summary>
    public string? Barcode { get; init; }
}
