namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

/// <summary>Finds a saved monitor again: by its device id first, then by its device name.</summary>
public static class MonitorIdentity
{
    public static bool HasChoice(string? savedId, string? savedName) =>
        !string.IsNullOrWhiteSpace(savedId) || !string.IsNullOrWhiteSpace(savedName);

    public static DisplayMonitor? Find(IReadOnlyList<DisplayMonitor> monitors, string? savedId, string? savedName)
    {
        if (!string.IsNullOrWhiteSpace(savedId)
            && monitors.FirstOrDefault(m => string.Equals(m.DeviceId, savedId, StringComparison.OrdinalIgnoreCase)) is { } byId)
        {
            return byId;
        }

        return string.IsNullOrWhiteSpace(savedName)
            ? null
            : monitors.FirstOrDefault(m => string.Equals(m.DeviceName, savedName, StringComparison.OrdinalIgnoreCase));
    }
}
