using System.Security.Cryptography;
using System.Text;

namespace Galvotec.Pos.Licensing.Storage;

/// <summary>
/// Windows DPAPI protection, with the purpose as entropy so one purpose cannot open another's data.
/// Off Windows there is no DPAPI: the data is kept as it is, in an owner-only folder, as the server
/// keeps its own keys there.
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    private readonly DataProtectionScope _scope;
    private readonly byte[] _entropy;

    public DpapiSecretProtector(DataProtectionScope scope, string purpose)
    {
        _scope = scope;
        _entropy = Encoding.UTF8.GetBytes(purpose);
        Name = OperatingSystem.IsWindows() ? $"dpapi-{scope}" : "owner-only-file";
    }

    public string Name { get; }

    public byte[] Protect(byte[] plaintext) => OperatingSystem.IsWindows() ? ProtectedData.Protect(plaintext, _entropy, _scope) : plaintext;

    public byte[] Unprotect(byte[] protectedData) => OperatingSystem.IsWindows() ? ProtectedData.Unprotect(protectedData, _entropy, _scope) : protectedData;
}
