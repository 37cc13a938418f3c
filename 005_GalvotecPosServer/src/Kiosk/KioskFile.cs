namespace Galvotec.Pos.Server.Kiosk;

/// <summary>
/// Paketin içindeki tek dosya. <paramref name="Sha256"/> gövdenin SHA-256 özeti.
/// </summary>
public sealed record KioskFile(string Name, byte[] Content, string Sha256);
