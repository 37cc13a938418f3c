/*
 * Records for starting PIN recovery: the request carries a server nonce, and the response reports
 * a request id, contact hints, whether a code was sent, its length and lifetime, and support
 * contact details.
 */
namespace Galvotec.Pos.Licensing.Protocol;

/// <summary>
/// Start der PIN-Wiederherstellung.
/// </summary>
public sealed record PinRecoveryStartRequest
{
    public string ServerNonce { get; init; } = "";
}

public sealed record PinRecoveryStartResponse
{
    public Guid RequestId { get; init; }
    public string? PhoneHint { get; init; }
    public string? EmailHint { get; init; }
    public bool CodeSent { get; init; }
    public int CodeLength { get; init; } = 6;
    /// <summary>
    /// Default lifetime of 900 seconds is 15 minutes.
    /// </summary>
    public int ExpiresInSeconds { get; init; } = 900;
    /// <summary>Kurzer Support-Referenzcode.</summary>
    public string SupportCode { get; init; } = "";
    /// <summary>Support-Telefonnummer.</summary>
    public string? SupportPhone { get; init; }
}
