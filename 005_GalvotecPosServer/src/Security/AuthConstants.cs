using Galvotec.Pos.Contracts.Update;

namespace Galvotec.Pos.Server.Security;

/// <summary>Names the client-capability tracking reads from a request.</summary>
public static class AuthConstants
{
    public const string DeviceIdClaim = PosClaimTypes.DeviceId;
    /// <summary>The client header, "kind/version" (for example <c>desktop/2.1.0</c>).</summary>
    public const string VersionHeader = PosApiVersion.ClientHeader;
    /// <summary>Memory key for a request without a remote address.</summary>
    public const string UnknownAddress = "unknown";
    /// <summary>Memory key shared by loopback and this host's own addresses.</summary>
    public const string LocalMachine = "local";
}
