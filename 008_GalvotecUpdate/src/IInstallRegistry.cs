namespace Galvotec.Update;

/// <summary>Kurulum kaydı (HKLM\SOFTWARE\GALVOTEC\Adisyon\Kurulum) değerleri.</summary>
public interface IInstallRegistry
{
    /// <summary>Null when the value (or the key) is absent.</summary>
    string? GetString(string name);

    void SetString(string name, string value);
}
