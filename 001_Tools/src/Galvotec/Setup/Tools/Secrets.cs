using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Galvotec.Setup.Tools;

/// <summary>
/// Sunucunun sırları: sır dizininde &lt;ad&gt;.bin, DPAPI (LocalMachine) ile şifreli; sunucu aynı dosyayı
/// aynı sabit entropiyle okur (Galvotec.Pos.Server.Security.SetupSecrets).
/// </summary>
[SupportedOSPlatform("windows")]
public static class Secrets
{
    /// <summary>Must equal the server's entropy, or the server cannot read what setup wrote.</summary>
    private static readonly byte[] Entropy = SHA256.HashData(Encoding.UTF8.GetBytes("Galvotec.Pos.Server/SetupSecret/v1"));

    public static bool Exists(string directory, string name) => File.Exists(FileOf(directory, name));

    public static void Protect(string directory, string name, string plaintext)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(FileOf(directory, name),
            ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), Entropy, DataProtectionScope.LocalMachine));
    }

    public static string NewRandomKeyBase64(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes));

    private static string FileOf(string directory, string name) => Path.Combine(directory, name + ".bin");
}
