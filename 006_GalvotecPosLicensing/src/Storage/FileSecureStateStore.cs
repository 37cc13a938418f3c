using System.Security.Cryptography;
using Galvotec.Pos.Licensing.Crypto;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galvotec.Pos.Licensing.Storage;

/// <summary>
/// Keeps the <see cref="SecureState"/> in a file: the canonical JSON behind an HMAC-SHA256 tag keyed
/// by <c>protection</c> (a base64 key), the whole sealed by the <see cref="ISecretProtector"/>. A file
/// that cannot be unsealed or whose tag does not match is reported as corrupt, never used.
/// </summary>
public sealed class FileSecureStateStore : ISecureStateStore
{
    public const string FileName = "state.bin";

    private const int TagSize = 32;

    private readonly string _path;
    private readonly ISecretProtector _protector;
    private readonly byte[] _key;
    private readonly ILogger _logger;

    public FileSecureStateStore(string directory, ISecretProtector protector, string protection, ILogger? logger = null)
    {
        _path = Path.Combine(directory, FileName);
        _protector = protector;
        _key = Convert.FromBase64String(protection);
        _logger = logger ?? NullLogger.Instance;
    }

    public SecureState Load(out bool wasCorrupt)
    {
        wasCorrupt = false;
        if (!File.Exists(_path))
        {
            return null;
        }

        var state = Open(File.ReadAllBytes(_path), _protector, _key);
        wasCorrupt = state is null;
        if (wasCorrupt)
        {
            _logger.LogWarning("Licence state file failed its integrity check: {Path}", _path);
        }
        return state;
    }

    public void Save(SecureState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllBytes(_path + ".new", Seal(state, _protector, _key));
        File.Move(_path + ".new", _path, overwrite: true);
    }

    public void Delete() => File.Delete(_path);

    /// <summary>Tag, then canonical JSON, sealed by the protector.</summary>
    internal static byte[] Seal(SecureState state, ISecretProtector protector, byte[] key)
    {
        var json = CanonicalJson.Serialize(state);
        return protector.Protect([.. HMACSHA256.HashData(key, json), .. json]);
    }

    /// <summary>The state, or null when the data cannot be unsealed, parsed or authenticated.</summary>
    internal static SecureState? Open(byte[] sealedData, ISecretProtector protector, byte[] key)
    {
        try
        {
            var plain = protector.Unprotect(sealedData);
            if (plain.Length <= TagSize
                || !CryptographicOperations.FixedTimeEquals(plain.AsSpan(0, TagSize), HMACSHA256.HashData(key, plain.AsSpan(TagSize))))
            {
                return null;
            }
            return CanonicalJson.Deserialize<SecureState>(plain.AsSpan(TagSize));
        }
        catch (Exception ex) when (ex is CryptographicException or System.Text.Json.JsonException or FormatException)
        {
            return null;
        }
    }
}
