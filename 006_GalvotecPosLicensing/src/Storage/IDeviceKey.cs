using System;
namespace Galvotec.Pos.Licensing.Storage;

public interface IDeviceKey : IDisposable
{
    /// <summary>
    /// Public key in SubjectPublicKeyInfo encoding.
    /// </summary>
    byte[] PublicKeySpki { get; }

    /// <summary>Human-readable description of where the private key lives.</summary>
    string Protection { get; }

    byte[] Sign(byte[] data);
}
