namespace Galvotec.Pos.Contracts.Purchasing;

/// <summary>
/// Jedan red u razmatraču prethodnih nabavki — baza za baznu cenu u nabavkama. Svaki red je
/// jedan FinanceDocumentItem (kopija linije dolaznog cenovnika) od snimljenog dolaznog cenovnika,
/// sa datumom i šiframa tog dokumenta dobavljača. <paramref name="EnteredQuantity"/> +
/// <paramref name="UnitLabel"/> opisuju količinu kako je prikazana korisniku (npr. "12 kom"
/// u kombinaciji sa kutijom od 6 → jedinica kutija); <paramref name="StockQuantity"/> je ista
/// količina u jedinici artikla. <paramref name="UnitPrice"/> + <paramref name="VatRate"/>
/// su iz dokumenta (ono što je dobavljač ponudio u to doba); <paramref name="UnitCost"/> je
/// ekvivalent bez PDV-a po jedinici artikla. <paramref name="PriceChangePercent"/> je skok cene
/// u odnosu na prethodni red za isti artikl kod istog dobavljača — null kad nema prethodnog
/// dostupnog primera.
/// </summary>
public sealed record PurchaseHistoryDto(
    DateOnly Date,
    string DocumentCode,
    Guid? SupplierId,
    string SupplierName,
    decimal EnteredQuantity,
    string UnitLabel,
    decimal StockQuantity,
    decimal? UnitPrice,
    decimal UnitCost,
    decimal? VatRate,
    decimal? PriceChangePercent);
