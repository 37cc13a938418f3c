namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>Passes the API client's update signals on to the update progress screen.</summary>
public sealed class UpdateProgressSignal : IUpdateProgressSignal
{
    public event Action<string?>? Maintenance;

    public event Action<string?, string?>? Armed;

    public void ReportMaintenance(string? version) => Maintenance?.Invoke(version);

    public void Arm(string? version, string? notes) => Armed?.Invoke(version, notes);
}
