using System.Security.Cryptography;
using Galvotec.Pos.Licensing.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galvotec.Pos.Licensing.Storage;

/// <summary>
/// The device identity key: an ECDSA P-256 key whose PKCS#8 private part is kept in one file, sealed
/// by the <see cref="ISecretProtector"/>. A new key is enrolled only when <c>interactiveEnroll</c> allows it.
/// </summary>
public sealed class WindowsDeviceKeyStore : IDeviceKeyStore
{
    private readonly string _path;
    private readonly ISecretProtector _protector;
    private readonly string _purpose;
    private readonly bool _interactiveEnroll;
    private readonly ILogger _logger;

    public WindowsDeviceKeyStore(string path, ISecretProtector protector, string purpose, bool interactiveEnroll, ILogger? logger = null)
    {
        _path = path;
        _protector = protector;
        _purpose = purpose;
        _interactiveEnroll = interactiveEnroll;
        _logger = logger ?? NullLogger.Instance;
    }

    private string Protection => $"{_protector.Name}:{_purpose}";

    public IDeviceKey TryLoad()
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        try
        {
            var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(_protector.Unprotect(File.ReadAllBytes(_path)), out _);
            return new EcdsaDeviceKey(ecdsa, Protection);
        }
        catch (CryptographicException ex)
        {
            _logger.LogWarning(ex, "Device key could not be opened: {Path}", _path);
            return null;
        }
    }

    public IDeviceKey GetOrCreate()
    {
        if (TryLoad() is { } existing)
        {
            return existing;
        }
        if (!_interactiveEnroll)
        {
            throw new InvalidOperationException("No device key is enrolled on this machine.");
        }

        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllBytes(_path, _protector.Protect(ecdsa.ExportPkcs8PrivateKey()));
        _logger.LogInformation("Device key enrolled: {Path}", _path);
        return new EcdsaDeviceKey(ecdsa, Protection);
    }

    public void Delete() => File.Delete(_path);
}
