using Galvotec.Pos.Licensing.Protocol;

namespace Galvotec.Pos.Server.Integration.Licensing;

/// <summary>
/// Names the server's licence store uses: its hardware role, the device identity file and the
/// key that seals the secure state, and the log categories of the store pieces. Renaming a key or
/// file name leaves the state stored under the old name unreadable.
/// </summary>
public static class LicenseStoreNames
{
    /// <summary>The server is licensed as the till (kasa) of its site.</summary>
    public const string PosRole = HardwareRole.Kasa;
    public const string DeviceIdentityFileName = "device-identity.key";
    public const string DeviceIdentityProtectionPurposeKeyName = "licensing-device-identity";

    public const string FileSecureStateLog = "Licensing.FileSecureState";
    public const string RegistrySecureStateLog = "Licensing.RegistrySecureState";
    public const string CompositeSecureStateLog = "Licensing.CompositeSecureState";
    public const string DeviceKeyLog = "Licensing.DeviceKey";
    public const string HardwareProviderLog = "Licensing.Hardware";
    public const string UsbEnumeratorLog = "Licensing.UsbEnumerator";
    public const string UsbKeyLog = "Licensing.UsbKey";
}
