namespace Galvotec.Pos.Contracts.Licensing;

public sealed record TrialStartResultDto(LicenseStatusDto License, DateTime TrialEndsAt, int TrialDaysLeft);

public sealed record LicenseCheckResultDto(LicenseSummaryDto License, bool Refreshed, string Message);

/// <summary>Bir hukuki belgenin hangi sürümü ve hash'i onaylandı (UI yamamış olsa bile audit).</summary>
public sealed record LegalConsentItemDto(
    string DocumentCode,
    string? Version = null,
    string? Sha256 = null,
    string? Item = null,
    string? Outcome = null);

/// <summary>
/// Items carrying version and SHA-256 let the server record exactly which text was accepted, even
/// if the client altered what it showed.
/// </summary>
public sealed record AcceptLegalAgreementsRequest
{
    /// <summary>
    /// Defaults to an empty list, so a request with no items gives an empty list, not null.
    /// </summary>
    public List<LegalConsentItemDto> Items { get; init; } = [];
}
