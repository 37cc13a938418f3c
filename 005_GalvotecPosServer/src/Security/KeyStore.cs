using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Galvotec.Pos.Server.Security;

/// <summary>
/// Generated machine keys stay under the service account ACL locally on Windows.
/// USB restore/dev uses DPAPI-Machine so a key copied to another PC cannot decrypt.
/// </summary>
public sealed class KeyStore
{
    /// <summary>Field encryption keys (encryption, lookup), as the server start loads them.</summary>
    public const string FieldKeyName = "field-key-local";
    public const string FieldSearchKeyName = "field-key-peer";
    /// <summary>Signing key of the QR table sessions.</summary>
    public const string QrTableKeyName = "qr-table";

    /// <summary>
    /// The entropy is part of every DPAPI call, so changing it makes all stored keys unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JalvaVel.013.KeyStore.v2");
    private readonly string _directory;
    private readonly ILogger<KeyStore> _logger;
    private readonly object _lock = new();

    public KeyStore(string dataDirectory, ILogger<KeyStore> logger)
    {
        _directory = Path.Combine(dataDirectory, "keys");
        _logger = logger;
        Directory.CreateDirectory(_directory);
        HardenAcl(_directory);
    }

    public byte[] GetOrCreate(string name, int sizeBytes)
    {
        var path = Path.Combine(_directory, $"{name}.key");
        lock (_lock)
        {
            if (File.Exists(path))
            {
                var raw = Open(File.ReadAllBytes(path));
                // A decrypted key whose length differs from the requested size throws instead of
                // being used or regenerated.
                if (raw.Length != sizeBytes) throw new CryptographicException("Защищённый ключ повреждён: " + name);
                return raw;
            }
            var generated = RandomNumberGenerator.GetBytes(sizeBytes);
            // The key is written to a ".new" file first and then moved, so a crash never leaves a
            // half-written key under the real name.
            var temp = path + ".new";
            File.WriteAllBytes(temp, Seal(generated));
            // No overwrite here, so if another process created the key first the move throws
            // instead of replacing a key that tokens may already depend on.
            File.Move(temp, path, overwrite: false);
            _logger.LogInformation("Создан защищённый серверный ключ {Name}", name);
            return generated;
        }
    }

    /// <summary>Reads a pre-existing key without creating/overwriting; null when absent.</summary>
    public byte[]? TryRead(string name)
    {
        var path = Path.Combine(_directory, $"{name}.key");
        // Only reads; an existing key is decrypted but its length is not checked.
        lock (_lock) return File.Exists(path) ? Open(File.ReadAllBytes(path)) : null;
    }

    /// <summary>Atomically (re)places the protected key from restored backup material.</summary>
    public void Install(string name, byte[] key)
    {
        // Restored material shorter than 16 bytes is rejected before anything on disk changes.
        if (key is null || key.Length < 16) throw new CryptographicException("Некорректный ключ: " + name);
        var path = Path.Combine(_directory, $"{name}.key");
        lock (_lock)
        {
            var temp = path + ".new";
            File.WriteAllBytes(temp, Seal(key));
            // Unlike creation, install replaces an existing key.
            File.Move(temp, path, overwrite: true);
        }
        // Logged outside the lock, after the move has succeeded.
        _logger.LogWarning("Серверный ключ {Name} установлен из резервной копии", name);
    }

    public static byte[] Protect(byte[] data) => OperatingSystem.IsWindows() ? ProtectWindows(data)
        : throw new PlatformNotSupportedException("Серверные ключи поддерживаются только на Windows.");

    public static byte[] Unprotect(byte[] data) => OperatingSystem.IsWindows() ? UnprotectWindows(data)
        : throw new PlatformNotSupportedException("Серверные ключи поддерживаются только на Windows.");

    /// <summary>
    /// A key file's content. Off Windows there is no DPAPI: the file holds the key itself in the
    /// owner-only keys folder (see <see cref="HardenAcl"/>), as the integration secrets are kept there.
    /// </summary>
    private static byte[] Seal(byte[] key) => OperatingSystem.IsWindows() ? Protect(key) : key;

    private static byte[] Open(byte[] stored) => OperatingSystem.IsWindows() ? Unprotect(stored) : stored;

    public static string ProtectString(string value) => "DP1:" + Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Values without the "DP1:" prefix, including null and empty, are returned unchanged, so
    /// unprotected legacy settings still read.
    /// </summary>
    public static string UnprotectString(string value) =>
        string.IsNullOrEmpty(value) || !value.StartsWith("DP1:", StringComparison.Ordinal) ? value
            : Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(value[4..])));

    [SupportedOSPlatform("windows")]
    private static byte[] ProtectWindows(byte[] data) => System.Security.Cryptography.ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine);

    [SupportedOSPlatform("windows")]
    private static byte[] UnprotectWindows(byte[] data) => System.Security.Cryptography.ProtectedData.Unprotect(data, Entropy, DataProtectionScope.LocalMachine);

    private void HardenAcl(string directory)
    {
        // Off Windows only the owner may list, read or write the keys folder.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return;
        }
        // ACL failures are only logged so startup continues, with keys still encrypted by DPAPI.
        try { HardenWindowsAcl(directory); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            _logger.LogWarning("Не удалось закрепить ACL каталога ключей: {Reason}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Explicit, inheritable ACL: LocalSystem, local administrators and
    /// the current service identity only. Built-in Users get no key access.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void HardenWindowsAcl(string directory)
    {
        var info = new DirectoryInfo(directory);
        var acl = new DirectorySecurity();
        // Inheritance from the parent folder is blocked and inherited rules are not copied, so
        // only the rules added below apply.
        acl.SetAccessRuleProtection(true, false);
        var inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        acl.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
        // The running account is added so the service can still read its own keys when it is not
        // LocalSystem or an administrator.
        if (WindowsIdentity.GetCurrent().User is { } sid)
            acl.AddAccessRule(new FileSystemAccessRule(
                sid, FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
        info.SetAccessControl(acl);
    }
}
