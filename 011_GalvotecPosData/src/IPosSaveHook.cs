namespace Galvotec.Pos.Data;

/// <summary>
/// Kayıt öncesi kanca: SaveChangesAsync değişmezlik kurallarından sonra, hesaplanan alanlardan ve
/// stok tüketiminden önce çağırır; eklediği değişiklikler aynı kayda girer.
/// </summary>
public interface IPosSaveHook
{
    Task BeforeSaveAsync(PosDbContext db, CancellationToken ct);
}
