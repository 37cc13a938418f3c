namespace Galvotec.Pos.Server.Security;

/// <summary>Klíč pro podepisování JWT.</summary>
public sealed record JwtKeySource(byte[] Key);
