namespace Galvotec.Pos.Licensing.Storage;

public interface IDeviceKeyStore
{
    /// <summary>Loads the existing key, or returns null. Never creates one.</summary>
    IDeviceKey TryLoad();

    /// <summary>Loads the existing key or creates and stores a new one.</summary>
    IDeviceKey GetOrCreate();

    /// <summary>Removes the stored key.</summary>
    void Delete();
}
