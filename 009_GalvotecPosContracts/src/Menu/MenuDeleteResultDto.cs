namespace Galvotec.Pos.Contracts.Menu;

/// <summary>
/// Toplu ürün silme sonucu (materyali referanslayan ürünler silinmez,
/// pasifleştirilir).
/// </summary>
public sealed record MenuDeleteResultDto(int Deleted, int Deactivated);
