namespace Galvotec.Pos.Licensing.Storage;

/// <summary>Keeps the signed licence as one file in the licensing directory, byte for byte as received.</summary>
public sealed class FileLicenseStore : ILicenseStore
{
    public const string FileName = "license.json";

    private readonly string _path;

    public FileLicenseStore(string directory) => _path = Path.Combine(directory, FileName);

    public string Load()
    {
        var text = File.Exists(_path) ? File.ReadAllText(_path) : null;
        return string.IsNullOrEmpty(text) ? null : text;
    }

    public void Save(string signedLicense)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Written beside the target and moved over it, so a crash never leaves half a licence.
        File.WriteAllText(_path + ".new", signedLicense);
        File.Move(_path + ".new", _path, overwrite: true);
    }

    public void Delete() => File.Delete(_path);
}
