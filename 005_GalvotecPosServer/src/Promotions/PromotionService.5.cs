using System.Globalization;
using System.Linq.Expressions;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Idempotency;
using Galvotec.Pos.Core.MultiBranch;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Products;
using Galvotec.Pos.Core.Promotions;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Branch;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Server.Promotions;

public sealed partial class PromotionService
{
    public async Task<IReadOnlyList<PromotionSummaryDto>> ListAsync(bool includeArchived, CancellationToken ct)
    {
        // Active campaigns come first, then higher priority, then name, so the list matches the
        // evaluation order a cashier would expect.
        var all = await Promotions.AsNoTracking()
            .Where(p => includeArchived || !p.IsArchived)
            .OrderByDescending(p => p.IsActive)
            .ThenByDescending(p => p.Priority)
            .ThenBy(p => p.Name)
            .ToListAsync(ct);
        var names = await BuildNameResolverAsync(ct);
        var now = _clock.Now;
        return all.Select(p => new PromotionSummaryDto(
            p.Id, p.Name, p.Kind.ToContractKind(), p.Priority, p.IsActive, p.IsArchived, p.StartsAt, p.EndsAt,
            PromotionMapping.IsInCampaignWindow(p.StartsAt, p.EndsAt, now), names(p.Target), p.GiftProductId is null ? null : names(p.GiftProductId.Value))).ToList();
    }

    /// <summary>
    /// Merkezden gelen sıralı paketi deneme-doğrula veya yaz. Paket sürümü yerel sürümden büyük olmalı, aksi halde doğrulama hatasıdır.
    /// DryRun: DB'ye yazma yok — sayaçlar ve uyarılar gerçek içe aktarmayla aynı.
    /// Gerçek aktarma: aynı PackageId ise günceller, yoksa oluşturur; Source=CentralMenu olup artık pakette bulunmayan kampanyalar
    /// ARŞİVLENİR (silinmez — geçmiş fiş kaydı bunlara referans verebilir).
    /// </summary>
    public async Task<PromotionPackageResultDto> ImportPackageAsync(ImportPromotionPackageRequest request, CancellationToken ct)
    {
        var auth = await _opContextFactory.CreateAsync(ImportOperation, false, ct);
        auth.Require(Permission.PromotionEdit);
        var (payload, packageJson) = PromotionPackageVerifier.Verify(request.Package, _services.GetRequiredService<MenuPackageTrust>());
        // The tenant is checked only when the current licence carries a tenant id; without one,
        // any tenant is accepted.
        if (_services.GetRequiredService<ServerLicense>().Current.License?.TenantId is { } tenantId && tenantId != payload.TenantId)
            throw new DomainException("Kampanya paketi bu lisansın tenant'ına ait değil.");
        var branch = await _db.BranchProfiles.AsNoTracking()
            .Select(b => b.BranchCode)
            .FirstOrDefaultAsync(ct);
        // An empty branch list means the package applies to every branch. Branch codes are
        // compared ignoring case.
        if (payload.BranchCodes.Count > 0 && !payload.BranchCodes.Any(c => string.Equals(c, branch, StringComparison.OrdinalIgnoreCase)))
            throw new DomainException("Kampanya paketi bu şube için değil.");
        var versionSetting = await _db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == VersionKey, ct);
        var stored = versionSetting is not null && long.TryParse(versionSetting.ValueJson, NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : 0;
        // Versions must strictly increase. A missing or unparseable stored version counts as 0, so
        // any positive package version passes on first import. Re-sending the same version is
        // rejected.
        if (payload.Version <= stored)
            throw new DomainException(
                "Kampanya paketi sürümü ({0}) yerel sürümden ({1}) büyük olmalı — merkez paketi yeniden üretmeli.",
                payload.Version, stored);

        var links = await _db.CentralMenuLinks.AsNoTracking().ToListAsync(ct);
        var warnings = new List<string>();

        var opContext = new OpContext(auth.UserId, auth.UserName, PermissionNames.All, auth.Now);
        // This loads the current central campaigns with tracking, because both the update loop and
        // the archive loop change these same instances.
        var existing = await Promotions.Where(p => p.Source == PromotionSource.CentralMenu).ToListAsync(ct);
        int created = 0, updated = 0, archived = 0;
        foreach (var cp in payload.Promotions)
        {
            var d = cp.Definition;
            var translated = d with
            {
                Target = ResolveRef(d.Target, d.Name),
                GiftTarget = d.GiftTarget is null ? null : ResolveRef(d.GiftTarget, d.Name),
                GiftProductId = d.GiftProductId is { } gid ? MapLink(CentralMenuKind.Product, gid) : null,
                Components = d.Components.Select(c => c with { Target = ResolveRef(c.Target, d.Name) }).ToList(),
            };
            var rule = PromotionMapping.ToRule(translated, Guid.Empty);
            var problems = PromotionRuleValidator.Validate(rule);
            if (problems.Count > 0)
            {
                warnings.Add($"{d.Name}: merkezden gelen kampanya şube tarafında geçersiz çıktı ({string.Join(", ", problems)}) — bu kampanyayla tek tarafta çıkan çelişkiyi şubede çalışan motor taşıyor; merkez paketi yeniden üretmeli.");
                // A skipped campaign is still listed in the package, so its existing branch copy
                // is neither updated nor archived; it stays as it was.
                continue;
            }
            // Campaigns are matched on the package-level id, not the local Id. A campaign that is
            // new to the package gets a fresh local row.
            var current = existing.FirstOrDefault(p => p.PromotionPackageId == cp.Id);
            if (current is null)
            {
                Promotions.Add(Promotion.CreateCentral(rule, cp.Id, payload.Version, opContext));
                created++;
            }
            else
            {
                current.UpdateCentral(rule, payload.Version, opContext);
                updated++;
            }
        }

        // Önceki pakette var, bu pakette artık yok → arşive al; DELETE YOK (yetim FK kırılmasın).
        foreach (var removed in existing.Where(p => payload.Promotions.All(x => x.Id != p.PromotionPackageId)))
        {
            // Campaigns are archived, not deleted, so older receipts that reference them still
            // resolve. Only campaigns with Source CentralMenu are candidates, so locally created
            // campaigns are never archived here.
            removed.ArchiveCentral(opContext);
            archived++;
        }

        var result = new PromotionPackageResultDto(
            payload.PackageId,
            payload.Version,
            request.DryRun,
            created,
            updated,
            archived,
            warnings);

        if (request.DryRun)
        {
            // The adds, updates and archives above are only tracked, never saved. Clearing the
            // tracker drops them, so a dry run returns the same counters and warnings as a real
            // import without touching the database.
            _db.ChangeTracker.Clear();
            return result;
        }

        // The version is written with the invariant culture so the TryParse above reads it back
        // the same way.
        var versionValue = payload.Version.ToString(CultureInfo.InvariantCulture);
        if (versionSetting is null)
            _db.IntegrationSettings.Add(new IntegrationSetting(VersionKey, versionValue, auth.Now, auth.UserName));
        else
            versionSetting.Set(versionValue, auth.Now, auth.UserName);

        _db.AddSecurityEvent(ImportOperation, EventTypes.PromotionPackageImported, payload.PackageId.ToString(),
            new { Version = payload.Version, PackageHash = packageJson, created, updated, archived, Warnings = warnings.Count });
        // The version setting, the campaign changes and the security event are saved together in
        // one SaveChanges call.
        await _db.SaveChangesAsync(ct);
        // This runs only after a successful save, so the resolver never reloads campaigns that
        // failed to commit.
        _resolver.Invalidate();
        return result;
    }
}
