/*
 * Holds a device's ECDSA key. The public key is exported as SubjectPublicKeyInfo once, at
 * construction. The instance owns the ECDsa and disposes it along with itself.
 */
using System.Security.Cryptography;

namespace Galvotec.Pos.Licensing.Services;

internal sealed class EcdsaDeviceKey(ECDsa ecdsa, string? protection) : Storage.IDeviceKey, IDisposable
{
    private readonly ECDsa _ecdsa = ecdsa;
    private readonly byte[] _publicKeySpki = ecdsa.ExportSubjectPublicKeyInfo();
    private readonly string? _protection = protection;

    public byte[] PublicKeySpki => _publicKeySpki;
    public string? Protection => _protection;


    /// <summary>
    /// Hashes with SHA-256 and returns r and s as fixed-width halves joined end to end.
    /// </summary>
    public byte[] Sign(byte[] data) => _ecdsa.SignData(
        data,
        HashAlgorithmName.SHA256,
        DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    public void Dispose() => _ecdsa.Dispose();
}
