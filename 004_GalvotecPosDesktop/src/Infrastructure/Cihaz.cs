/*
 * Keeps this device's credentials in memory and stores them in one file encrypted with Windows
 * DPAPI for the current user, with a fixed entropy value mixed in. LoadAsync reads, decrypts and
 * deserializes that file into Current. SaveAsync runs the same steps in reverse before replacing
 * Current. ClearAsync empties Current and deletes the file. InMemoryDeviceCredentialStore has the
 * same contract but keeps the credentials only in memory, and its LoadAsync does nothing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Infrastructure;

public sealed class DpapiDeviceCredentialStore : IDeviceCredentialStore
{
    /// <summary>
    /// Protect and Unprotect must get the same entropy bytes, or decryption throws
    /// CryptographicException, which LoadAsync treats as unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Galvotec.Pos.Desktop/device/v1");
    private readonly ILogger<DpapiDeviceCredentialStore> _log;
    public DpapiDeviceCredentialStore(ILogger<DpapiDeviceCredentialStore> log) => _log = log;

    public DeviceCredentials? Current { get; private set; }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // A missing file is not an error: Current keeps whatever value it already had and nothing
        // is logged.
        if (!File.Exists(AppPaths.DeviceCredentials)) return;
        try
        {
            var cipher = await File.ReadAllBytesAsync(AppPaths.DeviceCredentials, ct).ConfigureAwait(false);
            var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            Current = JsonSerializer.Deserialize<DeviceCredentials>(plain);
            // Wipes the decrypted JSON bytes once the object has been built from them.
            CryptographicOperations.ZeroMemory(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            // A blob from another machine/user fails here — treat as "not paired",
            // don't crash on launch.
            _log.LogWarning("Stored device credentials unreadable ({Error}); pairing again is required", ex.GetType().Name);
            Current = null;
        }
    }

    public async Task SaveAsync(DeviceCredentials credentials, CancellationToken ct = default)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(credentials);
        var cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        // The plain bytes are wiped as soon as the ciphertext exists, before the awaited write.
        CryptographicOperations.ZeroMemory(plain);
        await AppPaths.WriteAtomicAsync(AppPaths.DeviceCredentials, s => s.WriteAsync(cipher, ct).AsTask(), ct)
            .ConfigureAwait(false);
        // Current changes only after the write returns, so a write that throws leaves the previous
        // credentials in memory.
        Current = credentials;
    }

    public Task ClearAsync()
    {
        Current = null;
        // The store is already empty in memory; a failed delete must not crash.
        try { File.Delete(AppPaths.DeviceCredentials); } catch (IOException) { }
        return Task.CompletedTask;
    }
}

/// <summary>Test/preview sink — never touches disk or DPAPI.</summary>
public sealed class InMemoryDeviceCredentialStore : IDeviceCredentialStore
{
    /// <summary>
    /// The optional initial value lets a test or preview start already paired.
    /// </summary>
    public InMemoryDeviceCredentialStore(DeviceCredentials? initial = null) => Current = initial;
    public DeviceCredentials? Current { get; private set; }
    public Task LoadAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task SaveAsync(DeviceCredentials credentials, CancellationToken ct = default)
    {
        Current = credentials;
        return Task.CompletedTask;
    }
    public Task ClearAsync()
    {
        Current = null;
        return Task.CompletedTask;
    }
}
