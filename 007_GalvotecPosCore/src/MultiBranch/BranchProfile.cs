/*
 * Stores a branch's code, name and head-office name, plus a record of the last central menu
 * package applied and the last report exported. The public constructor pins Id to SingletonId.
 * EnsurePackageAcceptable vets a package's tenant, target branches and version before import;
 * RecordMenuImport then stores it, checking the version again so LastMenuVersion can only rise.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.MultiBranch;

/// <summary>
/// Branch identity + last imports — one row per branch database (SingletonId pinned).
/// </summary>
public sealed partial class BranchProfile : Entity
{
    public static readonly Guid SingletonId = new("00000000-0000-0000-0000-0000000000b1");

    private BranchProfile() { BranchCode = string.Empty; BranchName = string.Empty; }

    public BranchProfile(string branchCode, string branchName) : this()
    {
        // The constant Id replaces any Id that Entity assigned.
        Id = SingletonId;
        Update(branchCode, branchName, null);
    }

    public string BranchCode { get; private set; }
    public string BranchName { get; private set; }
    public string? HeadOfficeName { get; private set; }

    // ---- last menu import accounting (monotonic version check) ----
    public long LastMenuVersion { get; private set; }
    public Guid? LastMenuPackageId { get; private set; }
    public DateTimeOffset? LastMenuImportedAt { get; private set; }

    // ---- last report export accounting ----
    public DateOnly? LastReportDate { get; private set; }
    public DateTimeOffset? LastReportExportedAt { get; private set; }

    public void Update(string branchCode, string branchName, string? headOfficeName)
    {
        // The code is trimmed and uppercased before matching, so " ist-01 " is stored as "IST-01";
        // null becomes empty and fails.
        var code = branchCode?.Trim().ToUpperInvariant() ?? string.Empty;
        if (!CodePattern().IsMatch(code))
            throw new DomainException("branch_code_invalid");
        BranchCode = code;
        BranchName = RequireText(branchName, "name_required", 100);
        HeadOfficeName = OptionalText(headOfficeName, 100);
    }

    /// <summary>Validates a package's tenant + branch assignment + monotonic version.</summary>
    public void EnsurePackageAcceptable(Guid packageTenantId, Guid? licenseTenantId,
        IReadOnlyCollection<string> targetBranchCodes, long version)
    {
        // Without a license tenant, the tenant check is skipped.
        if (licenseTenantId.HasValue && licenseTenantId.Value != packageTenantId)
            throw new DomainException("branch_package_wrong_tenant");
        // A null or empty target list means any branch; otherwise one code must match after
        // trimming, with case ignored.
        if (targetBranchCodes is { Count: > 0 } &&
            !targetBranchCodes.Any(c => string.Equals(c?.Trim(), BranchCode, StringComparison.OrdinalIgnoreCase)))
            throw new DomainException("branch_package_not_for_branch");
        // An equal version is refused too: with LastMenuVersion 5, version 5 throws and 6 passes.
        if (version <= LastMenuVersion)
            throw new DomainException("branch_package_outdated", version, LastMenuVersion);
    }

    public void RecordMenuImport(Guid packageId, long version, DateTimeOffset at)
    {
        // This is checked again here so a direct call cannot lower or repeat the version.
        if (version <= LastMenuVersion)
            throw new DomainException("branch_package_outdated", version, LastMenuVersion);
        LastMenuVersion = version;
        LastMenuPackageId = packageId;
        LastMenuImportedAt = at;
    }

    /// <summary>
    /// There is no ordering check; a later call with an earlier date overwrites both values.
    /// </summary>
    public void RecordReportExport(DateOnly date, DateTimeOffset at)
    {
        LastReportDate = date;
        LastReportExportedAt = at;
    }

    /// <summary>
    /// The code is 2 to 20 characters long: a capital letter or digit, then capitals, digits or
    /// hyphens.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Z0-9][A-Z0-9-]{1,19}$")]
    private static partial System.Text.RegularExpressions.Regex CodePattern();
    /// <summary>
    /// Unlike Update, this does not trim or uppercase, so "ist-01" returns false.
    /// </summary>
    public static bool IsValidCode(string code) => CodePattern().IsMatch(code);
}
