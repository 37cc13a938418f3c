namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>Signals from API responses that the server is updating (maintenance) or about to (armed).</summary>
public interface IUpdateProgressSignal
{
    event Action<string?>? Maintenance;

    event Action<string?, string?>? Armed;

    void ReportMaintenance(string? version);

    void Arm(string? version, string? notes);
}
