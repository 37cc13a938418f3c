namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>The startup device probe's settings ("Fiscal:Polling"); Port and Baud only label the log.</summary>
public sealed class DevicePollingOptions
{
    public const string Section = "Fiscal:Polling";

    /// <summary>How long one probe attempt waits for the device to settle.</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(2);

    public string? Port { get; set; }
    public int Baud { get; set; } = 115200;
}
