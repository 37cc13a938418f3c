namespace Galvotec.Pos.Contracts.MultiBranch;

/// <summary>
/// Yerel şube profili DTO'su.
/// </summary>
public sealed record BranchProfileDto(
    string BranchCode,
    string BranchName,
    string HeadOfficeName,
    Guid? TenantId,
    Guid? LocationId,
    long LastMenuVersion,
    Guid? LastMenuPackageId,
    DateTimeOffset? LastMenuImportedAt,
    DateOnly? LastReportDate,
    DateTimeOffset? LastReportExportedAt,
    bool CodeIsAutomatic = false);
