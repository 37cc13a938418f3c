namespace Galvotec.Pos.Server.Integration.Delivery;

/// <summary>
/// The server's data folder, registered once at start (<see cref="IntegrationSetup"/>). The
/// configuration key <see cref="KeyName"/> names it.
/// </summary>
public sealed class DataDirectory(string path)
{
    public const string KeyName = "DataDirectory";

    public string Path { get; } = path;
}
