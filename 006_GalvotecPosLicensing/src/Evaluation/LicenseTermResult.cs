namespace Galvotec.Pos.Licensing.Evaluation;

/// <summary>The verdict the license's term produced, before hardware, lease and clock checks are applied on top.</summary>
public sealed record LicenseTermResult(
    LicenseTermOutcome Outcome,
    IReadOnlyList<LicenseModule> Modules,
    DateTime? GraceEndsAt = null,
    string? Warning = null,
    int? DaysLeft = null);
