namespace Galvotec.Pos.Server.Security;

/// <summary>
/// The <c>Pairing</c> configuration section: how long a pairing code and a handshake session live
/// and how many wrong proofs a code takes. <see cref="DevicePairing"/> raises values below its floors.
/// </summary>
public sealed class PairingOptions
{
    public int CodeLifetimeSeconds { get; set; } = 300;
    public int SessionLifetimeSeconds { get; set; } = 120;
    public int MaxAttempts { get; set; } = 5;
}
