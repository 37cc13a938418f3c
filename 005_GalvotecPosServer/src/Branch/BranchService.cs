using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Payments;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.MultiBranch;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing.Crypto;
using Galvotec.Pos.Server.Inventory;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Protocol;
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
    public const string ReportKeyPurpose = "branch-report-v1";

    // ----- application-scoped state -------------------------------------

    public const string LegacyDefaultCode = "SUBE-01";

    public const string CodeSourceAutomatic = "auto";

    public const string CodeSourceCloud = "cloud";

    public const string CodeSourceManual = "manual";

    /// <summary>Settings row holding the serialized <see cref="BranchSyncState"/>.</summary>
    public const string StateKey = "branch.sync-state";

    /// <summary>Settings row holding the pending menu package.</summary>
    public const string PendingKey = "branch.pending-menu-package";

    // ----- dependencies --------------------------------------------------

    private readonly PosDbContext _db;

    private readonly OpContextFactory _contexts;

    private readonly ServerLicense _license;

    private readonly MenuPackageTrust _trust;

    private readonly MenuService _menu;

    private readonly ReportService _reports;

    private readonly BusinessClock _clock;

    private readonly SettingsCache _settings;

    private readonly TimeProvider _time;

    private readonly InventoryQueries _inventory;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public sealed record PendingRecord
    {
        /// <summary>Envelope as received.</summary>
        public required MenuPackageEnvelope Envelope { get; init; }

        public required Guid PackageId { get; init; }

        public required long Version { get; init; }

        public required DateTime IssuedAt { get; init; }

        public required DateTimeOffset ReceivedAt { get; init; }
    }

    /// <summary>Counters collected while a menu package is applied.</summary>
    private sealed class ImportCounts
    {
        public int CategoriesReplaced;

        public int CategoriesRemoved;

        public int ItemsReplaced;

        public int ItemsRemoved;

        public int VariantsReplaced;

        public int VariantsRemoved;

        public int FallbackFilled;

        public int OrphanLinks;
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
        InventoryQueries inventory)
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
        var profile = await EnsureProfileAsync(track: false, ct);
        var code = profile.BranchCode;
        var state = await LoadStateAsync(_db, ct);
        return ToDto(profile, IsAutomaticCode(code, state));
    }

    /// <summary>Changes the code/name of this branch. The code is then marked
    /// as manual.</summary>
    /// <remarks>Requires <see cref="Permission.ManageBranch"/>.</remarks>
    public async Task<BranchProfileDto> UpdateProfileAsync(BranchProfileRequest r, CancellationToken ct)
    {
        (await _contexts.CreateAsync(OpenSource.Ux, track: false, ct))
            .Require(Permission.ManageBranch);

        var profile = await EnsureProfileAsync(track: true, ct);
        profile.Update(r.BranchCode, r.BranchName, r.HeadOfficeName);

        var state = await LoadStateAsync(_db, ct);
        // The code is tied to the manual source by value, so a later automatic change of the code
        // makes it automatic again.
        await SaveStateAsync(_db, state with
        {
            CodeSource = CodeSourceManual,
            CodeSourceFor = profile.BranchCode
        }, ct);

        await _db.SaveChangesAsync(ct);
        return ToDto(profile, usesAutomaticCode: false);
    }

    private async Task<BranchProfile> EnsureProfileAsync(bool track, CancellationToken ct)
    {
        var profile = await BranchProfile.EnsureAsync(_db, track: track, ct: ct);
        var license = _license.Current.License;
        if (license is not null)
        {
            var stamped = profile.StampFromLicense(license);
            // The license stamp is saved only on a tracked profile; an untracked read gets the
            // stamp in memory only.
            if (track && stamped)
                await _db.SaveChangesAsync(ct);
        }

        return profile;
    }

    private BranchProfileDto ToDto(BranchProfile profile, bool usesAutomaticCode)
    {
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
        var license = _license.Current.License;
        // The location id wins; an empty location falls back to the license id. Example: a
        // location starting "3fa85f64" gives "LOC-3FA85F".
        var location = license?.LocationId is { } id && id != Guid.Empty
            ? id
            : license?.LicenseId ?? Guid.Empty;

        // Without either id the placeholder is returned; IsAutomaticCode treats it as automatic
        // too.
        return location == Guid.Empty
            ? "BRANCH-INIT"
            : "LOC-" + location.ToString("N")[..6].ToUpperInvariant();
    }

    public bool IsAutomaticCode(string code, BranchSyncState state)
    {
        // When the stored source belongs to a different code (the code changed outside this
        // tracking), only the placeholder or the current automatic code count as automatic.
        if (state.CodeSourceFor != code)
            return code == "BRANCH-INIT" || code == AutomaticCode();

        // Only an explicit manual marking for this exact code makes it non-automatic; cloud and
        // auto sources both stay replaceable.
        return state.CodeSource != CodeSourceManual;
    }

    // ----- cloud identity takeover ---------------------------------------

    /// <summary>Updates the local code only while it still belongs to the
    /// automatic cloud/local-default source.</summary>
    public async Task<bool> EnsureAutomaticCodeAsync(string? cloudCode, CancellationToken ct)
    {
        var profile = await EnsureProfileAsync(track: true, ct);
        var state = await LoadStateAsync(_db, ct);
        // A newly added profile row means the profile was just created, for example after a
        // license change, so the code is reset even if it was manual.
        var resetByLicenseChange =
            _db.Entry(profile).State == EntityState.Added;

        if (!resetByLicenseChange && !IsAutomaticCode(profile.BranchCode, state))
            return false;

        var normalized = cloudCode?.Trim().ToUpperInvariant();
        var hasCloudCode = !string.IsNullOrEmpty(normalized) &&
            BranchProfile.IsValidCode(normalized);
        // Without a valid cloud code, a code that came from the cloud earlier is kept instead of
        // falling back to the generated one.
        var wasCloudManaged =
            !hasCloudCode &&
            state.CodeSource == CodeSourceCloud &&
            state.CodeSourceFor == profile.BranchCode;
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

        // State is rewritten when the source tracking drifts, even if the code itself did not
        // change, so later IsAutomaticCode checks match the current code.
        if (changed || resetByLicenseChange || state.CodeSourceFor != nextCode ||
            state.CodeSource != nextSource)
        {
            await SaveStateAsync(_db, state with
            {
                CodeSource = nextSource,
                CodeSourceFor = nextCode,
                CloudBranchCode = hasCloudCode ? normalized : state.CloudBranchCode
            }, ct);
            await _db.SaveChangesAsync(ct);
        }

        return changed;
    }

    /// <summary>Reads the settings row; a missing or unreadable row yields
    /// <see cref="BranchSyncState.InitialState"/>.</summary>
    public static async Task<BranchSyncState> LoadStateAsync(PosDbContext db, CancellationToken ct)
    {
        var raw = await db.SettingValues.AsNoTracking()
            .Where(x => x.Key == StateKey).Select(x => x.Value).FirstOrDefaultAsync(ct);
        if (raw is null)
            return BranchSyncState.InitialState;
        try
        {
            // A JSON literal null also falls back to the initial state.
            return JsonSerializer.Deserialize<BranchSyncState>(raw, JsonOptions) ?? BranchSyncState.InitialState;
        }
        catch (JsonException)
        {
            return BranchSyncState.InitialState;
        }
    }

    public static async Task SaveStateAsync(PosDbContext db, BranchSyncState state, CancellationToken ct)
    {
        var raw = JsonSerializer.Serialize(state, JsonOptions);
        var row = await db.SettingValues.FirstOrDefaultAsync(x => x.Key == StateKey, ct);
        if (row is null)
            db.SettingValues.Add(new SettingValue { Key = StateKey, Value = raw });
        else
            row.Value = raw;
        // Saves immediately; callers that change tracked entities before this call have them saved
        // here as well.
        await db.SaveChangesAsync(ct);
    }

    // ----- pending package store -----------------------------------------

    private async Task<PendingRecord?> LoadPendingAsync(CancellationToken ct)
    {
        var raw = await _db.SettingValues.AsNoTracking()
            .Where(x => x.Key == PendingKey).Select(x => x.Value).FirstOrDefaultAsync(ct);
        if (raw is null)
            return null;
        try
        {
            // An unreadable row reads as no pending package rather than an error.
            return JsonSerializer.Deserialize<PendingRecord>(raw, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Version of the pending package, if there is one.</summary>
    public async Task<long?> PendingVersionAsync(CancellationToken ct) => (await LoadPendingAsync(ct))?.Version;

    /// <summary>Stores a received envelope as pending and returns the stored
    /// package id, version and issue time.</summary>
    public async Task<(Guid PackageId, long Version, DateTime IssuedAt)?> StorePendingAsync(
        MenuPackageEnvelope envelope, CancellationToken ct)
    {
        // The payload is decoded without checking the signature; verification happens only when
        // the package is imported or previewed.
        var payload = Base64Url.Decode(envelope.Payload);
        var menu = CanonicalJson.Deserialize<MenuPackagePayload>(payload);
        var record = new PendingRecord
        {
            Envelope = envelope,
            PackageId = menu.PackageId,
            Version = menu.Version,
            IssuedAt = menu.IssuedAt,
            ReceivedAt = _time.GetUtcNow()
        };
        var raw = JsonSerializer.Serialize(record, JsonOptions);

        // Only one package is pending at a time; a new one replaces the previous one.
        var row = await _db.SettingValues.FirstOrDefaultAsync(x => x.Key == PendingKey, ct);
        if (row is null)
            _db.SettingValues.Add(new SettingValue { Key = PendingKey, Value = raw });
        else
            row.Value = raw;

        await _db.SaveChangesAsync(ct);
        return (menu.PackageId, menu.Version, menu.IssuedAt);
    }

    public async Task<PendingMenuPackageDto?> GetPendingAsync(CancellationToken ct)
    {
        (await _contexts.CreateAsync(OpenSource.Ux, track: false, ct)).Require(Permission.ManageBranch);
        var pending = await LoadPendingAsync(ct);
        if (pending is null)
            return null;

        // Preview: the import runs as a dry run and is never committed.
        MenuPackageImportResultDto? preview = null;
        string? previewError = null;

        try
        {
            preview = await ImportMenuAsync(
                new ImportMenuPackageRequest { Package = pending.Envelope, DryRun = true }, ct);
        }
        catch (DomainException ex)
        {
            previewError = ex.Message;
        }

        string? note = null;
        IReadOnlyList<string>? branchCodes = null;
        try
        {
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
        // The pending row is not removed after applying; DismissPendingAsync does that.
        var pending = await LoadPendingAsync(ct)
            ?? throw new NotFoundException("Bekleyen paket", "aktif");
        return await ImportMenuAsync(
            new ImportMenuPackageRequest { Package = pending.Envelope, DryRun = false }, ct);
    }

    /// <summary>Removes the pending package.</summary>
    public async Task DismissPendingAsync(CancellationToken ct)
    {
        var row = await _db.SettingValues.FirstOrDefaultAsync(x => x.Key == PendingKey, ct);
        if (row is not null)
        {
            _db.SettingValues.Remove(row);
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

    public async Task<MenuPackageImportResultDto> ImportMenuAsync(ImportMenuPackageRequest request, CancellationToken ct)
    {
        // A dry run opens an untracked context, so nothing of the preview is committed.
        var op = await _contexts.CreateAsync(OpenSource.Ux, track: !request.DryRun, ct);
        op.Require(Permission.ManageBranch);

        var license = _trust.Require;
        var price = await _settings.PricePrecisionAsync(ct);
        // Opening verifies the envelope against the license trust before anything is read or
        // written; stock precision is fixed at zero here.
        var menu = MenuPackageVerifier.Open(request.Package, license, price, stockPrecision: 0);
        var branchCode = (await EnsureProfileAsync(track: false, ct)).BranchCode;
        var warnings = new List<string>();

        // The dry run returns before any menu change, orphan-link check or opening-hours adoption,
        // so its warnings are always empty.
        if (request.DryRun)
        {
            return new MenuPackageImportResultDto(
                menu.Scope,
                menu.PackageId,
                menu.Version,
                DryRun: true,
                Idempotent: false,
                Warnings: warnings,
                VariantCount: menu.Variants.Count);
        }

        var counts = await ApplyMenuAsync(menu, branchCode, warnings, ct);
        // The package counts as idempotent when nothing was replaced or filled; removals are not
        // counted here.
        var idempotent =
            counts.VariantsReplaced == 0 &&
            counts.FallbackFilled == 0 &&
            counts.CategoriesReplaced == 0 &&
            counts.ItemsReplaced == 0;

        // A package without hours must not move the clock.
        BusinessClock.AdoptResult? opening = menu.OpeningHours is null
            ? null
            : await _clock.AdoptOpeningAsync(menu.OpeningHours, ct);

        // The operation context is disposed explicitly only after the menu and hours are applied.
        await op.DisposeAsync();

        return new MenuPackageImportResultDto(
            menu.Scope,
            menu.PackageId,
            menu.Version,
            DryRun: false,
            Idempotent: idempotent && opening is not BusinessClock.AdoptResult.Advanced,
            Warnings: warnings,
            VariantCount: menu.Variants.Count,
            Opening: opening);
    }

    private async Task<ImportCounts> ApplyMenuAsync(MenuPackagePayload payload, string branchCode, List<string> warnings, CancellationToken ct)
    {
        // Local menu-item links absent from the package are reported, not rejected.
        var links = await _db.CentralMenuLinks.AsNoTracking()
            .Where(l => l.Kind == CentralMenuKind.MenuItem).Select(l => l.LocalId).ToListAsync(ct);
        var inPackage = payload.MenuItems.Select(x => x.Id).ToHashSet();
        // Links are counted against the ids in the package before the import changes them.
        var orphan = links.Count(id => !inPackage.Contains(id));
        if (orphan > 0)
            warnings.Add($"{orphan} menü bağı pakette yok.");

        // The menu import runs inside the current business period, which stays open until the
        // method returns.
        await using var business = await _clock.OpenCurrentPeriodAsync(ct);

        var applied = await _menu.ImportAsync(payload, branchCode, ct);
        warnings.AddRange(applied.Warnings);

        await _db.SaveChangesAsync(ct);
        return new ImportCounts
        {
            CategoriesReplaced = applied.CategoriesReplaced,
            ItemsReplaced = applied.ItemsReplaced,
            VariantsReplaced = applied.FullVariantsReplaced,
            FallbackFilled = applied.FallbackFilled,
            OrphanLinks = orphan
        };
    }

    // ----- daily sales report --------------------------------------------

    /// <summary>Builds the signed daily report for the requested business date.</summary>
    public async Task<BranchReportPackageDto> ExportReportAsync(ExportBranchReportRequest request, CancellationToken ct)
    {
        (await _contexts.CreateAsync(OpenSource.Ux, track: false, ct)).Require(Permission.ManageBranch);
        return await BuildReportPackageAsync(request.BusinessDate, ct);
    }

    /// <summary>Builds the signed snapshot for a date, which must lie within
    /// the local period; without a date, the current business date is used.</summary>
    public async Task<BranchReportPackageDto> BuildReportPackageAsync(DateOnly? businessDate, CancellationToken ct)
    {
        var license = _trust.Require;
        var branch = await EnsureProfileAsync(track: false, ct);

        DateOnly day;
        Order[] orders;
        ShiftClosure[] closures;
        StockDocument[] documents;
        StockItem[] stock;
        decimal[]? stockOnHand;
        IReadOnlyList<TableDayUsageDto> tableRows;
        // Every read runs inside the open business period so orders, closures, stock and tables
        // are taken from one consistent period; the payment and tax totals below work only on the
        // orders already loaded.
        await using (await _clock.OpenCurrentPeriodAsync(ct))
        {
            var here = await _clock.CurrentPeriodAsync(ct);
            day = businessDate ?? await _clock.CurrentBusinessDateAsync(ct);
            // The window is half-open at the start: a day whose midnight equals or precedes the
            // import time is rejected, so the import day itself cannot be reported; the last
            // allowed day is Until inclusive.
            if (day.ToDateTime(TimeOnly.MinValue) <= here.ImportedAt || day > here.Until)
                throw new InvalidOperationException(
                    $"Rapor günü yerel dönemin içinde kalmalı ({here.ImportedAt:yyyy-MM-dd} → {here.Until:yyyy-MM-dd}).");

            var window = await _clock.BusinessWindowAsync(day, ct);
            orders = await _db.Orders.AsNoTracking()
                .Where(x =>
                    x.ReceiptNumber.HasValue &&
                    x.Status != OrderStatus.Void &&
                    window.Start <= x.ReceiptAt && x.ReceiptAt < window.End)
                .ToArrayAsync(ct);

            closures = await _db.ShiftClosures.AsNoTracking()
                .Where(x => x.BusinessDate == day)
                .OrderBy(x => x.ClosedAt)
                .ToArrayAsync(ct);

            documents = await _db.StockDocuments.AsNoTracking()
                .Where(x =>
                    ((x.Type == StockDocumentType.Receipt ||
                      x.Type == StockDocumentType.Count ||
                      x.Type == StockDocumentType.Waste) &&
                     window.Start <= x.CreatedAt && x.CreatedAt < window.End) ||
                    ((x.Type == StockDocumentType.TransferOut ||
                      x.Type == StockDocumentType.TransferIn) &&
                     x.BusinessDate == day &&
                     (x.Status == StockDocumentStatus.Submitted ||
                      x.ReceiptAt.HasValue ||
                      x.DeliveredAt.HasValue)))
                .OrderByDescending(x => x.CreatedAt)
                .ToArrayAsync(ct);

            stock = await _db.StockItems.AsNoTracking().OrderBy(x => x.Name).ToArrayAsync(ct);
            stockOnHand = await _inventory.QuantitiesAsync(stock.Select(x => x.Id), ct);

            var usage = new TableReportService(_db);
            tableRows = (await usage.DailySummaryAsync(window.Start, window.End, ct))
                .Where(x => x.SettledCount > 0)
                .ToArray();
        }

        var payments = await _reports.PaymentTotalsAsync(orders, ct);
        var taxes = await _reports.TaxTotalsAsync(orders, ct);

        var warnings = new List<string>();
        // A day with zero or negative payment totals is still exported, only with a warning.
        if (payments.Total <= 0)
            warnings.Add("Bu iş gününde ödeme yok.");

        var snapshot = new BranchReportSnapshot(
            ReportDate: day,
            Sales: new BranchSalesStatus(day, orders.Length, payments.Total, taxes.Total),
            Till: new BranchTillStatus(
                Count: closures.Length,
                Expected: closures.Any(x => x.Expected is null) ? null : closures.Sum(x => x.Expected!.Value),
                Counted: closures.Sum(x => x.Counted),
                Difference: closures.Any(x => x.Expected is null) ? null : closures.Sum(x => x.Difference!.Value),
                FirstClosedAt: closures.FirstOrDefault()?.ClosedAt,
                LastClosedAt: closures.LastOrDefault()?.ClosedAt),
            PaymentVerification: payments.VerificationStatus!.Value,
            PaymentTotals: payments.Items
                .GroupBy(x => x.Type)
                .OrderBy(x => x.Key)
                .Select(g => new BranchPaymentTotal
                {
                    Type = g.Key,
                    Count = g.Sum(x => x.Count),
                    Amount = g.Sum(x => x.Amount)
                }).ToArray(),
            TaxVerification: taxes.VerificationStatus!.Value,
            Taxes: taxes.Items
                .Select(x => new BranchTaxRateTotal
                {
                    Rate = x.Rate,
                    Net = x.Net,
                    Tax = x.Tax,
                    Gross = x.Gross
                }).ToArray(),
            Inventory: new BranchInventorySummary(
                StockItemCount: stock.Length,
                CriticalItemCount: stockOnHand is null
                    ? null
                    : stock.Count(x =>
                    {
                        var v = new StockItemViewDto(
                            StockItemId: x.Id,
                            Name: x.Name,
                            Unit: x.Unit,
                            MinQuantity: x.MinQuantity,
                            AverageCost: x.AverageCost,
                            IsActive: x.IsActive,
                            CreatedAt: x.CreatedAt,
                            Quantity: null)
                        {
                            Quantity = stockOnHand[_inventory.IndexOf(x.Id)]
                        };
                        var level = StockReportService.Level(v);
                        return level.Status is StockStatus.Out or StockStatus.Critical;
                    }),
                StockValue: stockOnHand is null
                    ? null
                    : stock.Sum(x => stockOnHand[_inventory.IndexOf(x.Id)] * x.AverageCost),
                StockValuationStatus: stockOnHand is null
                    ? BranchInventoryStatus.Unavailable
                    : BranchInventoryStatus.Exact,
                Critical: stockOnHand is null
                    ? []
                    : stock.Select(x => new
                        {
                            Item = x,
                            OnHand = stockOnHand[_inventory.IndexOf(x.Id)]
                        })
                        .OrderBy(x => x.OnHand - x.Item.MinQuantity)
                        .Take(30)
                        .Select(x => StockReportService.Level(new StockItemViewDto(
                            x.Item.Id,
                            x.Item.Name,
                            x.Item.Unit,
                            x.Item.MinQuantity,
                            x.Item.AverageCost,
                            x.Item.IsActive,
                            x.Item.CreatedAt,
                            x.OnHand)))
                        .Select(x => new BranchCriticalStockItem
                        {
                            StockItemId = x.StockItemId,
                            Name = x.Name,
                            Quantity = x.Quantity,
                            MinQuantity = x.MinQuantity,
                            Unit = x.Unit,
                            Status = x.Status
                        })
                        .ToArray()),
            Transfers: new BranchTransferSummary(
                PreparedCount: documents.Count(x =>
                    x.Type == StockDocumentType.TransferOut &&
                    x.Status == StockDocumentStatus.Submitted &&
                    x.ReceiptAt is null &&
                    x.DeliveredAt is null),
                IssuedCount: documents.Count(x =>
                    x.Type == StockDocumentType.TransferOut &&
                    x.Status == StockDocumentStatus.Completed &&
                    x.ReceiptAt is null &&
                    x.DeliveredAt is null),
                InTransitCount: documents.Count(x =>
                    x.Type == StockDocumentType.TransferOut &&
                    x.Status == StockDocumentStatus.Completed &&
                    x.DeliveredAt is null),
                ArrivedUnreceivedCount: documents.Count(x =>
                    x.Type == StockDocumentType.TransferOut &&
                    x.Status == StockDocumentStatus.Completed &&
                    x.DeliveredAt is not null &&
                    x.ReceiptAt is null),
                ReceivedCount: documents.Count(x =>
                    x.Type == StockDocumentType.TransferOut && x.ReceiptAt is not null),
                IncomingAwaitingCount: documents.Count(x =>
                    x.Type == StockDocumentType.TransferIn && x.ReceiptAt is null),
                ReceivedIncoming: documents
                    .Where(x => x.Type == StockDocumentType.TransferIn && x.ReceiptAt is not null)
                    .Select(x => new BranchIncomingTransferSummary(
                        x.DocumentNumber,
                        x.CounterpartyName ?? string.Empty,
                        x.ReceiptAt!.Value,
                        x.Lines.Sum(l => l.Quantity)))
                    .ToArray()),
            TableUsage: new BranchTableUsageStatus(
                TableCount: tableRows.Count,
                OccupiedMinutes: tableRows.Sum(x => x.OccupiedMinutes),
                Revenue: tableRows.Sum(x => x.Revenue)));

        var payload = new BranchReportPayload(
            ReportId: Guid.NewGuid(),
            BusinessDate: day,
            Sequence: await _clock.ReportSequenceAsync(day, ct),
            IssuedAt: _time.GetUtcNow().UtcDateTime,
            Snapshot: snapshot);

        var payloadBytes = CanonicalJson.Serialize(payload);
        var keyBytes = Base64Url.Decode(license.BranchReportKey);
        // The MAC covers the purpose string, the branch code and the canonical payload bytes, so a
        // report cannot be replayed under another branch code or read as a menu package.
        var mac = MenuPackageVerifier.ComputeMac(
            ReportMacInput(branch.BranchCode, payloadBytes), keyBytes);

        // record the export (cursor).
        branch.RecordReportExport(day, _time.GetUtcNow().UtcDateTime);
        await _db.SaveChangesAsync(ct);

        return new BranchReportPackageDto(
            SchemaVersion: 1,
            Scope: "branch-report",
            Payload: Base64Url.Encode(payloadBytes),
            BranchCode: branch.BranchCode,
            KeyId: license.KeyId,
            Mac: Base64Url.Encode(mac),
            Warnings: warnings);
    }

    /// <summary>MAC input for a branch report.</summary>
    public static byte[] ReportMacInput(string branchCode, byte[] payload) =>
        MenuPackageVerifier.SigningInput(ReportKeyPurpose, branchCode, payload);
}
