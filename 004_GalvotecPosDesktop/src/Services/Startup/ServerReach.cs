namespace Galvotec.Pos.Desktop.Services.Startup;

/// <summary>Why the server did or did not answer at startup.</summary>
public enum ServerReach
{
    Ok,
    Reachable,
    Starting,
    Maintenance,
    DatabaseDown,
    StartFailed,
    NotPelrito,
    CertificateMismatch,
    Refused,
    Timeout,
    NoAddress
}
