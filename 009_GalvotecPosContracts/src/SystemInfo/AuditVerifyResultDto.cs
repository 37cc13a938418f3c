namespace Galvotec.Pos.Contracts.SystemInfo;

/// <summary>Result of re-verifying the audit hash chain + the immutable fiscal records.</summary>
public sealed record AuditVerifyResultDto(
    bool IsValid,
    long CheckedCount,
    long? BrokenAtSequence,
    string? Reason,
    IReadOnlyList<DateOnly> TamperedBusinessDays,
    DateTimeOffset VerifiedAt);
