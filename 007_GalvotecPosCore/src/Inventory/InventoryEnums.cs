namespace Galvotec.Pos.Core.Inventory;

// Bu enum'ların sayıları saklanan değerlerdir; yeniden numaralamak kayıtlı verinin anlamını
// değiştirir. Contracts.Inventory'deki eşleriyle aynı sayılardır (sunucu sayısal dönüşümle eşler).

/// <summary>Stok birimi (<see cref="StockMath.Symbol"/> etiketleri).</summary>
public enum StockUnit
{
    Gram = 1,
    Kilogram = 2,
    Milliliter = 3,
    Liter = 4,
    Piece = 5,
    Portion = 6
}

/// <summary>Birimin boyutu; çevrim yalnız aynı boyut içinde yapılır.</summary>
public enum StockDimension
{
    Mass = 1,
    Volume = 2,
    Count = 3,
    Portion = 4
}

/// <summary>Stok kartının türü; menüye bağlı kart <see cref="Resale"/> olmalıdır.</summary>
public enum StockItemKind
{
    RawMaterial = 1,
    Resale = 2
}

public enum WarehouseKind
{
    Main = 1,
    Kitchen = 2,
    Bar = 3
}

/// <summary>Stok belgesi türü (ALM/ACL/TRF/SYM/FIR/IAD/SBC/SBG).</summary>
public enum StockDocumentType
{
    Purchase = 1,
    Opening = 2,
    Transfer = 3,
    Count = 4,
    Waste = 5,
    SupplierReturn = 6,
    BranchTransferOut = 7,
    BranchTransferIn = 8
}

/// <summary>
/// Pending is 1: the line-lock trigger lets lines change only while the document status is 1.
/// </summary>
public enum StockDocumentStatus
{
    Pending = 1,
    Posted = 2,
    Reversed = 3,
    Cancelled = 4
}

/// <summary>Hareket türü; miktar imzalıdır (giriş +, çıkış −).</summary>
public enum StockMovementType
{
    Purchase = 1,
    Opening = 2,
    TransferOut = 3,
    TransferIn = 4,
    Sale = 5,
    Comp = 6,
    VoidWaste = 7,
    Waste = 8,
    CountAdjustment = 9,
    SupplierReturn = 10,
    BranchTransferOut = 11,
    BranchTransferIn = 12
}

/// <summary>Zayi sebebi (<see cref="StockPosting.WasteReasonText"/>).</summary>
public enum WasteReason
{
    Expired = 1,
    Spoiled = 2,
    Damaged = 3,
    Preparation = 4,
    StaffMeal = 5,
    Other = 9
}

/// <summary>
/// Bir adisyon satırının stok tüketim durumu; None (0) hiç hareket doğurmaz.
/// </summary>
public enum ConsumptionKind
{
    None = 0,
    Sale = 1,
    Comp = 2,
    VoidWaste = 3
}
