namespace Galvotec.Pos.Contracts.Menu;

/// <summary>
/// Toplu modifier-grubu bağlamanın sonucu: bağlanan / bağı kaldırılan ürün sayısı,
/// toplam ürün.
/// </summary>
public sealed record ModifierGroupProductsResultDto(int Linked, int Unlinked, int Total);
