namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>Gekoppelde kassa: de device-id, het secret ervan en de device-naam.</summary>
public sealed record DeviceCredentials(Guid DeviceId, string DeviceSecret, string DeviceName);
