/*
 * Holds trial signup input as an immutable record: the required members must be set in the object
 * initializer, and every member is fixed after creation.
 */
namespace Galvotec.Pos.Licensing.Client;

/// <summary>Deneme kaydından <see cref="TrialFlow.StartAsync"/>'a giden form
/// verisi.</summary>
public sealed record TrialSignup
{
    public required Guid ChallengeId { get; init; }
    public required string Code { get; init; }
    public required string FullName { get; init; }
    public required string BusinessName { get; init; }
    /// <summary>Zorunlu telefon; e-posta isteğe bağlıdır.</summary>
    public required string Phone { get; init; }
    public string? Email { get; init; }
    public string? City { get; init; }
    public string? District { get; init; }
    public string? BusinessType { get; init; }
    public bool KvkkAccepted { get; init; }
    public bool CommercialConsent { get; init; }
    /// <summary>
    /// Nullable, so null means no answer was given, kept distinct from an explicit false.
    /// </summary>
    public bool? AgreementAccepted { get; init; }
    public string? IdempotencyKey { get; init; }
}
