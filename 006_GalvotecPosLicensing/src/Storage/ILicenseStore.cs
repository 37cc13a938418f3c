namespace Galvotec.Pos.Licensing.Storage;

public interface ILicenseStore
{
    /// <summary>Returns the signed license string, or null when absent/empty.</summary>
    string Load();

    /// <summary>
    /// Pass the signed string unchanged, since any edit invalidates the signature.
    /// </summary>
    void Save(string signedLicense);

    /// <summary>Removes the stored license.</summary>
    void Delete();
}
