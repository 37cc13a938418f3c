namespace Galvotec.Pos.Data;

/// <summary>
/// The database turned up while a restore was preparing to recreate it (another instance or a
/// person restored it first); the restore stops and nothing is overwritten.
/// </summary>
public sealed class DatabaseAppearedException : Exception
{
    public DatabaseAppearedException()
        : base("Veritabanı geri yükleme sırasında ortaya çıktı; üzerine yazılmadı.") { }
}
