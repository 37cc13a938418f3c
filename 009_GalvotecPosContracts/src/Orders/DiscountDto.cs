namespace Galvotec.Pos.Contracts.Orders;
 
/// <summary>İndirim: türü, değeri ve gerekçesi.</summary>
public sealed record DiscountDto(DiscountKind Kind, decimal Value, string? Reason);
