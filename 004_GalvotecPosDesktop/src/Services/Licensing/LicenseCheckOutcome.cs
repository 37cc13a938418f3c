using System.Collections.Generic;
using Galvotec.Pos.Contracts.Licensing;

namespace Galvotec.Pos.Desktop.Services.Licensing;

/// <summary>Result of a manual license check.</summary>
public sealed record LicenseCheckOutcome(
    bool Changed,
    bool IsAccessible,
    bool IsTrial,
    IReadOnlySet<LicensedModule>? Modules,
    string? Message);
