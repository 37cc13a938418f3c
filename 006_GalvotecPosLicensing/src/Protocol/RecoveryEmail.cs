/*
 * Messages for email recovery: starting returns a challenge id, and verifying sends back that id
 * with the email and code to receive a token.
 */
namespace Galvotec.Pos.Licensing.Protocol;

public sealed record RecoveryEmailStartRequest
{
    public string Email { get; init; } = string.Empty;
}

public sealed record RecoveryEmailStartResponse
{
    public Guid ChallengeId { get; init; }
    public int ExpiresInSeconds { get; init; } = 600;
    public string? Message { get; init; }
}

public sealed record RecoveryEmailVerifyRequest
{
    public Guid ChallengeId { get; init; }
    public string Email { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
}

public sealed record RecoveryEmailVerifyResponse
{
    public string Token { get; init; } = string.Empty;
    public DateTime VerifiedAt { get; init; }
}
