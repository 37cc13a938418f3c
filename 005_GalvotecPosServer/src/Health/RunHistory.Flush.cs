using System.Text.Json;

namespace Galvotec.Pos.Server.Health;

public sealed partial class RunHistory
{
    /// <summary>
    /// Zapisuje stan na dysk przez plik tymczasowy i podmianę, więc przerwany zapis nie zostawia
    /// uciętego JSON-a. Błąd zapisu nie zatrzymuje serwera — historia jest pomocnicza.
    /// </summary>
    private void Flush()
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var temp = _path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(_state, Json));
                File.Move(temp, _path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The in-memory counts stay valid; the next flush tries again.
            }
        }
    }
}
