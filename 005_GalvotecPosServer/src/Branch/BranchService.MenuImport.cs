/*
 * Imports verified menu packages into this branch's catalog, clears the stored pending-package
 * record, and lists past imports. An import verifies the package against the trust settings and
 * checks it against the host profile and licensed tenant. ApplyAsync then stages the catalog
 * changes. A dry run discards them, while a real import records the import, drops an outdated
 * pending record, saves once and invalidates the menu cache.
 */
using System.Text.Json;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.MultiBranch;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Branch;
public sealed partial class BranchService
{
    /// <summary>
    /// Deletes the setting row stored under PendingKey; when no such row exists it returns without
    /// saving.
    /// </summary>
    public async Task ClearPendingAsync(CancellationToken ct = default)
    {
        OpContext op = await _contexts.CreateAsync("menu-package.pending.clear", false, ct);
        op.Require(Permission.BranchManage);
        var pending = await _db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == PendingKey, ct);
        if (pending is null)
            return;
        _db.IntegrationSettings.Remove(pending);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<MenuPackageImportResultDto> ImportMenuAsync(ImportMenuPackageRequest request, CancellationToken ct = default)
    {
        OpContext op = await _contexts.CreateAsync("menu-package.import", false, ct);
        op.Require(Permission.BranchManage);
        (MenuPackagePayload payload, string payloadJson, string sha) =
            MenuPackageVerifier.Verify(request.Package, _trust);
        var profile = await EnsureHostProfileAsync(track: true, ct);
        Guid? licenseTenant = _license.Current.License?.TenantId;
        // The package's tenant, branch codes and version are checked against the profile and
        // licensed tenant before any catalog change is staged.
        profile.EnsurePackageAcceptable(
            payload.TenantId,
            licenseTenant,
            payload.BranchCodes,
            payload.Version);
        var warnings = new List<string>();
        var currency = await _settings.GetAsync(_db, ct);
        // A currency mismatch only adds a warning and the import continues; the case-insensitive
        // check treats "eur" and "EUR" as equal.
        if (!string.Equals(payload.Currency, currency.CurrencyCode, StringComparison.OrdinalIgnoreCase))
            warnings.Add(L.T("MultiBranch.Currency.Mismatch", payload.Currency, currency.CurrencyCode));
        // ApplyAsync stages the changes for this branch's code and returns the per-kind counts
        // used in both the result and the summary.
        var counts = await ApplyAsync(payload, profile.BranchCode, warnings, ct);
        var result = new MenuPackageImportResultDto(
            payload.PackageId, payload.Version, request.DryRun,
            counts.CategoriesCreated, counts.CategoriesUpdated,
            counts.ProductsCreated, counts.ProductsUpdated, counts.ProductsDeactivated,
            counts.ModifierGroupsCreated, counts.ModifierGroupsUpdated,
            counts.PriceOverridesApplied, warnings);
        if (request.DryRun)
        {
            // Dry run: the catalog changes staged by ApplyAsync are dropped by clearing the
            // change tracker before any save, so nothing is written, but the returned counts and
            // warnings still show what the import would do.
            _db.ChangeTracker.Clear();
            return result;
        }
        DateTimeOffset now = _clock.GetLocalNow();
        profile.RecordMenuImport(payload.PackageId, payload.Version, now);
        string summary = L.T("MultiBranch.Import.Summary",
            counts.CategoriesCreated,
            counts.CategoriesUpdated,
            counts.ProductsCreated,
            counts.ProductsUpdated,
            counts.ProductsDeactivated,
            counts.ModifierGroupsCreated,
            counts.ModifierGroupsUpdated,
            counts.PriceOverridesApplied);
        // IssuedAt is relabelled as UTC, not converted, so 10:00 with an unspecified kind is
        // stored as 10:00+00:00.
        _db.MenuPackageImports.Add(new MenuPackageImport(payload.PackageId, payload.Version,
            new DateTimeOffset(DateTime.SpecifyKind(payload.IssuedAt, DateTimeKind.Utc)),
            sha, payloadJson, summary, now, op.UserId, op.UserName));
        // The pending record is removed only when its version is at most the imported one. With
        // pending 5, importing 4 keeps it and importing 5 removes it. A record that deserializes
        // to null is kept.
        var pending = await _db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == PendingKey, ct);
        if (pending is not null)
        {
            var rec = JsonSerializer.Deserialize<PendingRecord>(pending.ValueJson, JsonOptions);
            if (rec is not null && rec.Version <= payload.Version)
                _db.IntegrationSettings.Remove(pending);
        }
        // One save commits the catalog, profile, import row and pending removal together, and the
        // menu cache is invalidated only after it.
        await _db.SaveChangesAsync(ct);
        await _menu.InvalidateAsync(ct);
        return result;
    }

    public async Task<IReadOnlyList<MenuPackageImportDto>> GetImportsAsync(int take, CancellationToken ct = default)
    {
        // Newest version first, with take clamped to 1–100, so 0 returns one row and 500 returns
        // 100.
        var rows = await _db.MenuPackageImports.AsNoTracking()
            .OrderByDescending(x => x.Version)
            .Take(Math.Clamp(take, 1, 100))
            .ToListAsync(ct);
        return rows.Select(i => new MenuPackageImportDto(i.Id, i.PackageId, i.Version, i.IssuedAt,
                i.ImportedAt, i.ImportedByName, i.KeyId, i.PayloadSha256, i.Summary))
            .ToList();
    }

    // The pending record is read by LoadPendingAsync (BranchService.cs).
}
