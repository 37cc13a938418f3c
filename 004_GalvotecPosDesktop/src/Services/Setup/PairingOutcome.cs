namespace Galvotec.Pos.Desktop.Services.Setup;

/// <summary>Outcome of pairing this till with a server.</summary>
public enum PairingOutcome
{
    Success,
    Paired,
    Cancelled,
    Unreachable,
    Rejected,
    CodeInvalid,
    CodeExpired,
    NoActiveCode,
    TenantMismatch,
    Refused,
    FingerprintRejected,
    VerifyFailed,
    NotSupported,
    Failed
}
