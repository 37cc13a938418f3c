/*
 * Request and response records for a two-step license claim. A start request carries the phone,
 * machine and app version and receives a claim id with expiry and resend delays. A verify request
 * returns that id with the code and the activation data.
 */
namespace Galvotec.Pos.Licensing.Protocol;

/// Doğrulama kodlu lisans talep akışı.
public sealed record LicenseClaimStartRequest
{
    public string Phone { get; init; } = "";
    public string MachineName { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public string? Product { get; init; }
}

public sealed record LicenseClaimStartResponse
{
    public Guid ClaimId { get; init; }
    public int ExpiresInSeconds { get; init; }
    public int ResendAfterSeconds { get; init; }
    public string Message { get; init; } = "";
}

public sealed record LicenseClaimVerifyRequest
{
    public Guid ClaimId { get; init; }
    public string Code { get; init; } = "";
    public ActivationRequest Activation { get; init; }
}
