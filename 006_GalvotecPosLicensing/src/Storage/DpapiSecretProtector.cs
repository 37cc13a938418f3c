using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Galvotec.Pos.Licensing.Storage;

/// <summary>Windows DPAPI protection, with the purpose as entropy so one purpose cannot open another's data.</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    private readonly DataProtectionScope _scope;
    private readonly byte[] _entropy;

    public DpapiSecretProtector(DataProtectionScope scope, string purpose)
    {
        _scope = scope;
        _entropy = Encoding.UTF8.GetBytes(purpose);
        Name = $"dpapi-{scope}";
    }

    public string Name { get; }

    public byte[] Protect(byte[] plaintext) => ProtectedData.Protect(plaintext, _entropy, _scope);

    public byte[] Unprotect(byte[] protectedData) => ProtectedData.Unprotect(protectedData, _entropy, _scope);
}
