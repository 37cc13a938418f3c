namespace Galvotec.Pos.Licensing.Storage;

/// <summary>
/// Machine-bound protection for the device private key.
/// </summary>
public interface ISecretProtector
{
    string Name { get; }
    /// <summary>
    /// Unprotect is expected to reverse Protect only on the same machine.
    /// </summary>
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] protectedData);
}
