namespace Galvotec.Pos.Server.Branch;

/// <summary>Addressing shared by the clients that talk to the licence cloud with a signed device request.</summary>
public static class BranchLicenseProtocols
{
    /// <summary>
    /// Appended to the cloud base URL. The routes carry their full "/api/..." path, so the base
    /// ends at the root.
    /// </summary>
    public const string ApiPrefix = "/";
}
