using Galvotec.Pos.Contracts.SystemInfo;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>Keşifte yanıt veren bir sunucu adresi; https'te görülen sertifika parmak izi ile.</summary>
public sealed record DiscoveredServer(string Url, ServerInfoDto Info, string? ObservedCertificateSha256);
