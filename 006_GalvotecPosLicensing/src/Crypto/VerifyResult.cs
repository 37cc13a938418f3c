namespace Galvotec.Pos.Licensing.Crypto;

/// <summary>Verify outcome; exceptions are not used to convey business rule failures.</summary>
public sealed record VerifyResult(bool IsValid, byte[]? Payload, string? KeyId, string? Error)
{
    /// <summary>
    /// A valid result always carries a payload and key id, and never an error.
    /// </summary>
    public static VerifyResult Ok(byte[] payload, string kid) => new(true, payload, kid, null);
    public static VerifyResult Fail(string error) => new(false, null, null, error);
}
