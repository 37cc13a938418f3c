namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Opcje sekcji <c>Pos</c> aplikacji.
/// </summary>
public sealed class PosServerOptions
{
    /// <summary>
    /// Binds this class to the "Pos" configuration section.
    /// </summary>
    public const string Section = "Pos";

    /// <summary>
    /// Katalog danych aplikacji — konfigurowalny dla testów i alternatywnej lokalizacji.
    /// Pusta wartość → domyślna lokalizacja.
    /// </summary>
    public string? DataDirectory { get; set; }

    /// <summary>Zapisywanie dziennika serwera do pliku. Domyślnie włączone.</summary>
    public bool FileLogging { get; set; } = true;
}
