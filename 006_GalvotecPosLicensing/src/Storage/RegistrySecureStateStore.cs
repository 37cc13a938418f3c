using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;

namespace Galvotec.Pos.Licensing.Storage;

/// <summary>
/// A second copy of the <see cref="SecureState"/> in the machine registry, sealed as
/// <see cref="FileSecureStateStore"/> seals its file, so deleting or rolling back one copy shows.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RegistrySecureStateStore : ISecureStateStore
{
    public const string KeyPath = @"SOFTWARE\Galvotec\Licensing";
    public const string ValueName = "State";

    private readonly ISecretProtector _protector;
    private readonly byte[] _key;
    private readonly ILogger _logger;

    public RegistrySecureStateStore(ISecretProtector protector, string protection, ILogger? logger = null)
    {
        _protector = protector;
        _key = Convert.FromBase64String(protection);
        _logger = logger ?? NullLogger.Instance;
    }

    public SecureState Load(out bool wasCorrupt)
    {
        wasCorrupt = false;
        using var key = Registry.LocalMachine.OpenSubKey(KeyPath);
        if (key?.GetValue(ValueName) is not byte[] data)
        {
            return null;
        }

        var state = FileSecureStateStore.Open(data, _protector, _key);
        wasCorrupt = state is null;
        if (wasCorrupt)
        {
            _logger.LogWarning("Licence state in the registry failed its integrity check.");
        }
        return state;
    }

    public void Save(SecureState state)
    {
        using var key = Registry.LocalMachine.CreateSubKey(KeyPath);
        key.SetValue(ValueName, FileSecureStateStore.Seal(state, _protector, _key), RegistryValueKind.Binary);
    }

    public void Delete()
    {
        using var key = Registry.LocalMachine.OpenSubKey(KeyPath, writable: true);
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
