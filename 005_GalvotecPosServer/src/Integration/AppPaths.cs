namespace Galvotec.Pos.Server;

/// <summary>The server's own folder names and the routes of its outside bridges.</summary>
public static class AppPaths
{
    /// <summary>The printing host's folder under the data directory.</summary>
    public const string PrintingSubdir = "Printing";

    /// <summary>The phone bridge posts the calls it sees here.</summary>
    public const string CallerIdBridgeBind = Galvotec.Pos.Contracts.PosApi.Routes.CallerIdBridgeCalls;
    public const string CallerIdBridgeHeartbeat = Galvotec.Pos.Contracts.PosApi.Routes.CallerIdBridgeHeartbeat;
    public const string CallerIdOpenApiTag = "Arayan numara köprüsü";
}
