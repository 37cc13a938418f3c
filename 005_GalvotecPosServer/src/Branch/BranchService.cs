/*
 * Keeps this branch's own identity and its menu and report exchange with headquarters.
 * EnsureHostProfileAsync supplies the profile row. A JSON settings row (BranchSyncState) records
 * which code the current code source belongs to, and IsAutomaticCode and EnsureAutomaticCodeAsync
 * use it to decide whether the code may still be replaced automatically. A second settings row
 * holds one pending menu package, which is previewed, applied or dismissed through
 * ImportMenuAsync. Profile edits, the pending preview and report export first build an operation
 * context and require BranchManage. Profile, state and pending rows all go through the same
 * PosDbContext, so one SaveChangesAsync persists whatever is tracked on it.
 */
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.MultiBranch;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing.Crypto;
using Galvotec.Pos.Server.Inventory;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Branch;

/// <summary>
/// Branch side of multi-branch operation: the branch's own central identity,
/// signed menu packages received from headquarters, and the signed daily
/// report a branch hands to headquarters.
/// </summary>
public sealed partial class BranchService
{
    /// <summary>
    /// Passed as the purpose argument to MenuPackageVerifier.SigningInput in ReportMacInput;
    /// changing this string changes the MAC input of every branch report.
    /// </summary>
    public const string ReportKeyPurpose = "branch-report-v1";

    // ----- application-scoped state -------------------------------------

    public const string LegacyDefaultCode = "SUBE-01";

    /// <summary>
    /// Stored in BranchSyncState.CodeSource when the code was generated by AutomaticCode;
    /// IsAutomaticCode treats it as replaceable.
    /// </summary>
    public const string CodeSourceAutomatic = "auto";

    /// <summary>
    /// Stored when the code came from a cloud branch code; EnsureAutomaticCodeAsync keeps a
    /// cloud-owned code even when no new cloud code is supplied.
    /// </summary>
    public const string CodeSourceCloud = "cloud";

    /// <summary>
    /// The only source that makes IsAutomaticCode return false for a matching code, so a manually
    /// set code survives EnsureAutomaticCodeAsync.
    /// </summary>
    public const string CodeSourceManual = "manual";

    // The settings rows of the sync state and the pending package are SettingKey and PendingKey
    // (BranchService.State.cs).

    // ----- dependencies --------------------------------------------------

    private readonly PosDbContext _db;

    /// <summary>
    /// Builds the operation context whose Require call enforces permissions before profile edits,
    /// pending preview and report export.
    /// </summary>
    private readonly OpContextFactory _contexts;

    /// <summary>
    /// Current.License supplies the tenant and location shown in the profile and the ids
    /// AutomaticCode derives the code from; it may be null.
    /// </summary>
    private readonly ServerLicense _license;

    private readonly MenuPackageTrust _trust;

    private readonly MenuService _menu;

    private readonly ReportService _reports;

    private readonly BusinessClock _clock;

    private readonly SettingsCache _settings;

    private readonly TimeProvider _time;

    private readonly InventoryQueries _inventory;

    /// <summary>
    /// Web defaults read and write camelCase names case-insensitively; both the sync state and the
    /// pending record use these options, so a row written with other options may not round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Serialized as JSON into the PendingKey settings row; PendingVersionAsync reads Version from
    /// it, and GetPendingAsync and ApplyPendingAsync use the stored Envelope.
    /// </summary>
    public sealed record PendingRecord
    {
        /// <summary>Envelope as received.</summary>
        public required MenuPackageEnvelope Envelope { get; init; }

        public required Guid PackageId { get; init; }

        public required long Version { get; init; }

        public required DateTime IssuedAt { get; init; }

        public required DateTimeOffset ReceivedAt { get; init; }
    }

    // ----- constructor ---------------------------------------------------

    public BranchService(
        PosDbContext db,
        OpContextFactory contexts,
        ServerLicense license,
        MenuPackageTrust trust,
        MenuService menu,
        ReportService reports,
        BusinessClock clock,
        SettingsCache settings,
        TimeProvider time,
        InventoryQueries inventory) : this(db)
    {
        _db = db;
        _contexts = contexts;
        _license = license;
        _trust = trust;
        _menu = menu;
        _reports = reports;
        _clock = clock;
        _settings = settings;
        _time = time;
        _inventory = inventory;
    }

    // ----- own profile ---------------------------------------------------

    /// <summary>Returns this branch's profile. <see cref="BranchProfileDto.UsesAutomaticCode"/>
    /// tells whether <see cref="BranchProfileDto.BranchCode"/> is the
    /// automatic one or was given manually.</summary>
    public async Task<BranchProfileDto> GetProfileAsync(CancellationToken ct)
    {
        // Read-only, so the profile is loaded untracked.
        var profile = await EnsureHostProfileAsync(track: false, ct);
        var code = profile.BranchCode;
        var state = await LoadStateAsync(_db, ct);
        return ToDto(profile, IsAutomaticCode(code, state));
    }

    /// <summary>Changes the code/name of this branch. The code is then marked
    /// as manual.</summary>
    /// <remarks>Requires <see cref="Permission.BranchManage"/>.</remarks>
    public async Task<BranchProfileDto> UpdateProfileAsync(BranchProfileRequest r, CancellationToken ct)
    {
        (await _contexts.CreateAsync("branch.profile", false, ct))
            .Require(Permission.BranchManage);

        // Tracked, so the Update below is written when the context saves.
        var profile = await EnsureHostProfileAsync(track: true, ct);
        profile.Update(r.BranchCode, r.BranchName, r.HeadOfficeName);

        // Marking the state as manual for the new code makes IsAutomaticCode return false
        // afterwards, so a later EnsureAutomaticCodeAsync leaves this code alone.
        var state = await LoadStateAsync(_db, ct);
        await SaveStateAsync(_db, state with
        {
            CodeSource = CodeSourceManual,
            CodeSourceFor = profile.BranchCode
        }, ct);

        await _db.SaveChangesAsync(ct);
        return ToDto(profile, usesAutomaticCode: false);
    }

    // The profile row is loaded or created by EnsureHostProfileAsync (BranchService.State.cs).

    private BranchProfileDto ToDto(BranchProfile profile, bool usesAutomaticCode)
    {
        // With no license, TenantId and LocationId in the DTO are null.
        var license = _license.Current.License;
        return new BranchProfileDto(
            profile.BranchCode,
            profile.BranchName,
            profile.HeadOfficeName,
            license?.TenantId,
            license?.LocationId,
            profile.LastMenuVersion,
            profile.LastMenuPackageId,
            profile.LastMenuImportedAt,
            profile.LastReportDate,
            profile.LastReportExportedAt,
            usesAutomaticCode);
    }

    /// <summary>Code generated for a branch without a usable cloud identity.</summary>
    public string AutomaticCode()
    {
        // A non-empty LocationId is preferred, then LicenseId; with neither, location stays
        // Guid.Empty.
        var license = _license.Current.License;
        var location = license?.LocationId is { } id && id != Guid.Empty
            ? id
            : license?.LicenseId ?? Guid.Empty;

        // The "N" format gives 32 hex digits without hyphens; for location 3f2a9c10-… the code is
        // "LOC-3F2A9C". Without any id the fixed "BRANCH-INIT" is used.
        return location == Guid.Empty
            ? "BRANCH-INIT"
            : "LOC-" + location.ToString("N")[..6].ToUpperInvariant();
    }

    /// <summary>
    /// When the state describes this exact code, only a manual source counts as non-automatic. When
    /// it describes another code or none, the code counts as automatic only if it has a generated
    /// form. For example, code "IST-01" with state (manual, "IST-01") gives false, while
    /// "LOC-3F2A9C" with state for "IST-01" gives true if AutomaticCode still yields it.
    /// </summary>
    public bool IsAutomaticCode(string code, BranchSyncState state)
    {
        if (state.CodeSourceFor != code)
            return code == "BRANCH-INIT" || code == AutomaticCode();

        return state.CodeSource != CodeSourceManual;
    }

    // ----- cloud identity takeover ---------------------------------------

    /// <summary>Updates the local code only while it still belongs to the
    /// automatic cloud/local-default source.</summary>
    public async Task<bool> EnsureAutomaticCodeAsync(string? cloudCode = null, CancellationToken ct = default)
    {
        var profile = await EnsureHostProfileAsync(track: true, ct);
        var state = await LoadStateAsync(_db, ct);
        // A profile that EnsureHostProfileAsync had to create in this call is still in the Added
        // state; such a new row is always taken over, whatever the stored state says.
        var resetByLicenseChange =
            _db.Entry(profile).State == EntityState.Added;

        if (!resetByLicenseChange && !IsAutomaticCode(profile.BranchCode, state))
            return false;

        // Example: " ist-01 " becomes "IST-01" and is used only if BranchProfile.IsValidCode
        // accepts it; otherwise it is ignored as if absent.
        var normalized = cloudCode?.Trim().ToUpperInvariant();
        var hasCloudCode = !string.IsNullOrEmpty(normalized) &&
            BranchProfile.IsValidCode(normalized);
        // With no usable cloud code, a code the state already marks as cloud-owned is kept rather
        // than falling back to AutomaticCode.
        var wasCloudManaged =
            !hasCloudCode &&
            state.CodeSource == CodeSourceCloud &&
            state.CodeSourceFor == profile.BranchCode;
        // Priority is a valid cloud code, then the existing cloud-owned code, then the generated
        // code; the source becomes cloud for the first two and auto for the last.
        var nextCode = hasCloudCode
            ? normalized!
            : wasCloudManaged
                ? profile.BranchCode
                : AutomaticCode();
        var nextSource = hasCloudCode || wasCloudManaged
            ? CodeSourceCloud
            : CodeSourceAutomatic;

        var changed = nextCode != profile.BranchCode;
        if (changed)
            profile.Update(nextCode, profile.BranchName, profile.HeadOfficeName);

        // The state is rewritten even when the code is unchanged if its owner or source differs,
        // so a newly created profile always gets a matching state row.
        if (changed || resetByLicenseChange || state.CodeSourceFor != nextCode ||
            state.CodeSource != nextSource)
        {
            // A previously received cloud code is kept when this call brought none.
            await SaveStateAsync(_db, state with
            {
                CodeSource = nextSource,
                CodeSourceFor = nextCode,
                CloudBranchCode = hasCloudCode ? normalized : state.CloudBranchCode
            }, ct);
            // Persists the profile change on the shared context.
            await _db.SaveChangesAsync(ct);
        }

        // Reports only whether the code itself changed, not a change of source alone.
        return changed;
    }

    /// <summary>Reads the settings row; a missing or unreadable row yields
    /// a new <see cref="BranchSyncState"/>.</summary>
    public static async Task<BranchSyncState> LoadStateAsync(PosDbContext db, CancellationToken ct)
    {
        // Untracked read; SaveStateAsync looks the row up again with tracking before writing.
        var raw = await db.IntegrationSettings.AsNoTracking()
            .Where(x => x.Key == SettingKey).Select(x => x.ValueJson).FirstOrDefaultAsync(ct);
        // Missing and unparseable rows both yield a default state, so callers never see an error
        // for state.
        if (raw is null)
            return new BranchSyncState();
        try
        {
            return JsonSerializer.Deserialize<BranchSyncState>(raw, JsonOptions) ?? new BranchSyncState();
        }
        catch (JsonException)
        {
            return new BranchSyncState();
        }
    }

    public static async Task SaveStateAsync(PosDbContext db, BranchSyncState state, CancellationToken ct)
    {
        var raw = JsonSerializer.Serialize(state, JsonOptions);
        // A tracked lookup lets an existing row be updated in place; the first save inserts it.
        var row = await db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == SettingKey, ct);
        if (row is null)
            db.IntegrationSettings.Add(new IntegrationSetting(SettingKey, raw, DateTimeOffset.UtcNow, "system"));
        else
            row.Set(raw, DateTimeOffset.UtcNow, "system");
        // Saves immediately on the given context, which also writes any other tracked changes
        // pending on it.
        await db.SaveChangesAsync(ct);
    }

    // ----- pending package store -----------------------------------------

    private async Task<PendingRecord?> LoadPendingAsync(CancellationToken ct)
    {
        // An unparseable row returns null, the same as no pending package, so ApplyPendingAsync
        // then reports not found.
        var raw = await _db.IntegrationSettings.AsNoTracking()
            .Where(x => x.Key == PendingKey).Select(x => x.ValueJson).FirstOrDefaultAsync(ct);
        if (raw is null)
            return null;
        try
        {
            return JsonSerializer.Deserialize<PendingRecord>(raw, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Version of the pending package, if there is one.</summary>
    public async Task<long?> PendingVersionAsync(CancellationToken ct) => (await LoadPendingAsync(ct))?.Version;

    // StorePendingAsync (verified, only a newer package replaces the pending one) is in
    // BranchService.State.cs.

    public async Task<PendingMenuPackageDto?> GetPendingAsync(CancellationToken ct)
    {
        (await _contexts.CreateAsync("branch.menu-package.pending", false, ct)).Require(Permission.BranchManage);
        // No pending package yields null instead of an error.
        var pending = await LoadPendingAsync(ct);
        if (pending is null)
            return null;

        // Preview: the import runs as a dry run and is never committed.
        MenuPackageImportResultDto? preview = null;
        string? previewError = null;

        try
        {
            // The preview runs the real import path with DryRun set, so validation errors show up
            // here.
            preview = await ImportMenuAsync(
                new ImportMenuPackageRequest { Package = pending.Envelope, DryRun = true }, ct);
        }
        catch (DomainException ex)
        {
            // A DomainException becomes the preview error shown to the caller; any other exception
            // still propagates.
            previewError = ex.Message;
        }

        string? note = null;
        IReadOnlyList<string>? branchCodes = null;
        try
        {
            // The payload is base64url-decoded and parsed as canonical JSON only to display its
            // note and branch codes.
            var menu = CanonicalJson.Deserialize<MenuPackagePayload>(
                Base64Url.Decode(pending.Envelope.Payload));
            note = menu.Note;
            branchCodes = menu.BranchCodes;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            // An unreadable payload leaves the note and branch codes empty.
        }

        return new PendingMenuPackageDto(
            pending.PackageId, pending.Version, pending.IssuedAt, pending.ReceivedAt,
            preview, previewError, note, branchCodes);
    }

    public async Task<MenuPackageImportResultDto> ApplyPendingAsync(CancellationToken ct)
    {
        // Throws NotFoundException when no readable pending package exists.
        var pending = await LoadPendingAsync(ct)
            ?? throw new NotFoundException("Bekleyen paket", "aktif");
        // Runs the same import as the preview, now with DryRun false.
        return await ImportMenuAsync(
            new ImportMenuPackageRequest { Package = pending.Envelope, DryRun = false }, ct);
    }

    /// <summary>Removes the pending package.</summary>
    public async Task DismissPendingAsync(CancellationToken ct)
    {
        // A tracked lookup is needed for Remove; with no row this is a no-op, so dismissing twice
        // is harmless.
        var row = await _db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == PendingKey, ct);
        if (row is not null)
        {
            _db.IntegrationSettings.Remove(row);
            await _db.SaveChangesAsync(ct);
        }
    }

    // ----- import history ------------------------------------------------

    public async Task<IReadOnlyList<MenuPackageImportDto>> ListImportsAsync(int take, CancellationToken ct) =>
        await _db.MenuPackageImports.AsNoTracking()
            .OrderByDescending(x => x.ImportedAt)
            .ThenByDescending(x => x.Version)
            .Take(take)
            .Select(i => new MenuPackageImportDto(
                i.Id, i.PackageId, i.Version, i.IssuedAt, i.ImportedAt,
                i.ImportedByName, i.KeyId, i.PayloadSha256, i.Summary))
            .ToListAsync(ct);

    // ----- menu import ---------------------------------------------------

    // ImportMenuAsync (verify, apply through ApplyAsync, record) is in BranchService.MenuImport.cs.

    // ----- daily sales report --------------------------------------------

    /// <summary>Builds the signed daily report for the requested business date.</summary>
    public async Task<BranchReportPackageDto> ExportReportAsync(ExportBranchReportRequest request, CancellationToken ct)
    {
        (await _contexts.CreateAsync("branch.report.export", false, ct)).Require(Permission.BranchManage);
        // The permission check runs before any report data is read.
        return await BuildReportPackageAsync(request.BusinessDate, ct);
    }

    // BuildReportPackageAsync (the signed daily report) is in BranchService.ReportPackage.cs.

    /// <summary>MAC input for a branch report.</summary>
    public static byte[] ReportMacInput(string branchCode, byte[] payload) =>
        MenuPackageVerifier.SigningInput(ReportKeyPurpose, branchCode, payload);
}
