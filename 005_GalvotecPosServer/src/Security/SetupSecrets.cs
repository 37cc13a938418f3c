using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Galvotec.Pos.Server.Security;

/// <summary>
/// Tajemství uložená v souborech šifrovaných přes DPAPI v rozsahu počítače (LocalMachine) se stálou entropií.
/// Mimo Windows se nečtou ani nezapisují.
/// </summary>
public static class SetupSecrets
{
    public const string ConnectionStringName = "connection-string";
    public const string JwtKeyName = "jwt-key";
    /// <summary>The configuration connection string (ConnectionStrings:Pos) read when no secret file is there.</summary>
    public const string PosConnectionString = "Pos";

    public static string DefaultDirectory
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Galvotec", "POS");

    /// <summary>Vrací hodnotu, nebo null, když adresář není zadán, soubor neexistuje nebo nejde o Windows.</summary>
    public static string? TryRead(string directory, string name)
    {
        // Empty directory or non-Windows reads as "no secret" rather than an error, so callers can
        // fall back to other configuration.
        if (string.IsNullOrWhiteSpace(directory) || !OperatingSystem.IsWindows())
        {
            return null;
        }

        string file = Path.Combine(directory, name + ".bin");
        // A file that exists but was written on another machine or with other entropy makes
        // Unprotect throw instead of returning null.
        return File.Exists(file) ? Unprotect(file) : null;
    }

    public static void Write(string directory, string name, string plaintext)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException();
        }

        // Creates the directory if needed; an existing file is overwritten.
        Directory.CreateDirectory(directory);
        Protect(Path.Combine(directory, name + ".bin"), plaintext);
    }

    /// <summary>
    /// Fixed entropy derived once from a constant string; changing it makes every stored secret
    /// unreadable.
    /// </summary>
    private static readonly byte[] s_entropy = SHA256.HashData(Encoding.UTF8.GetBytes("Galvotec.Pos.Server/SetupSecret/v1"));

    /// <summary>
    /// LocalMachine scope lets any account on this machine decrypt the file, not only the one that
    /// wrote it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string Unprotect(string file)
        => Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), s_entropy, DataProtectionScope.LocalMachine));

    [SupportedOSPlatform("windows")]
    private static void Protect(string file, string plaintext)
        => File.WriteAllBytes(file, ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), s_entropy, DataProtectionScope.LocalMachine));
}
