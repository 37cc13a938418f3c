using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.Licensing;

/// <summary>
/// Özetlenmiş lisans statüsü.
/// </summary>
public sealed record LicenseStatusDto(
    string Mode,
    LicenseStateCode State,
    string Message,
    bool IsOperational,
    bool IsFullyValid,
    bool IsRestricted,
    LicenseCapabilitiesDto Capabilities,
    IReadOnlyList<LicensedModuleDto> Modules,
    IReadOnlyList<string> Warnings,
    bool RefreshRecommended,
    string? Serial,
    string? TenantName,
    string? Edition,
    string? LicenseType,
    int MaxTerminals,
    int ActiveTerminals,
    DateTime? ExpiresAt,
    DateTime? LeaseExpiresAt,
    DateTime? RefreshAfter,
    DateTimeOffset CheckedAt,
    IReadOnlyList<LicenseCatalogModuleDto>? Catalog = null,
    Guid? LicenseId = null,
    bool IsTrial = false,
    DateTime? TrialEndsAt = null,
    int? TrialDaysLeft = null,
    DateTime? GraceEndsAt = null,
    int? GraceDaysLeft = null,
    string? PurchaseUrl = null,
    PlanInfoDto? Plan = null,
    FiscalLinkDto? FiscalLink = null,
    PackageRightsDto? Package = null,
    IReadOnlyList<LicenseRightUsageDto>? Rights = null,
    string? UpgradeUrl = null,
    LicenseRenewalDto? Renewal = null);
