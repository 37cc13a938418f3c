using System;

namespace Galvotec.Pos.Contracts.Inventory;

// Seçilmiş tarix aralığında tədarükçü üzrə sənəd sayı və cəmləri.
// SupplierId null olduqda sənədlərdə tədarükçü təyin edilməyib.
public sealed record SupplierPurchaseDto(
    Guid? SupplierId,
    string SupplierName,
    int DocumentCount,
    decimal NetTotal,
    decimal VatTotal,
    decimal GrossTotal,
    decimal ReturnNetTotal
);
