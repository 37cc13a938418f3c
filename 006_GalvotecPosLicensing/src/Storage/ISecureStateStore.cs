namespace Galvotec.Pos.Licensing.Storage;

public interface ISecureStateStore
{
    /// <summary>
    /// Loads and authenticates the state; wasCorrupt reports a failed integrity check.
    /// </summary>
    SecureState Load(out bool wasCorrupt);

    /// <summary>
    /// Save must write data that Load can authenticate later.
    /// </summary>
    void Save(SecureState state);

    void Delete();
}
