namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>Where the paired device's credentials are kept.</summary>
public interface IDeviceCredentialStore
{
    DeviceCredentials? Current { get; }

    Task LoadAsync(CancellationToken ct = default);

    Task SaveAsync(DeviceCredentials credentials, CancellationToken ct = default);

    Task ClearAsync();
}
