namespace Galvotec.Pos.Desktop.Services.RemoteSupport;

/// <summary>Starts and stops the remote support core.</summary>
public interface IKod16DestekLauncher
{
    bool IsInstalled { get; }

    bool IsRunning { get; }

    event EventHandler? Exited;

    Task<(string Code, string Password)> StartAsync(CancellationToken ct);

    void Stop();
}
