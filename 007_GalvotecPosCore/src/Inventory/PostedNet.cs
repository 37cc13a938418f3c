namespace Galvotec.Pos.Core.Inventory;

/// <summary>Yayımlanmış hareketlerden elde edilen net düzeltme bacağı.</summary>
/// <remarks>
/// <c>Value / Quantity</c> birim maliyettir; planlayıcı hareketi <c>Abs(Value / Quantity)</c> ile kurup
/// toplam değeri bacağın <c>-Value</c>'suna yazar.
/// </remarks>
public sealed record PostedNet(
    Guid StockItemId,
    Guid WarehouseId,
    StockMovementType Type,
    decimal Quantity,
    decimal Value);
