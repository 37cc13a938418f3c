/*
 * Lists the branch's promotions and imports a signed central promotion package into them.
 * ListAsync reads promotions without tracking and maps them to summaries using the current clock
 * time and a product lookup. ImportPackageAsync checks the caller's permission, the package
 * signature, the tenant, the branch and the version, then translates central menu ids to local ids
 * through the menu package links. It then creates, updates or archives central promotions. A dry
 * run does all of this on tracked entities and then clears the change tracker, so it reports the
 * same counts and warnings without saving anything.
 */
using System.Globalization;
using System.Linq.Expressions;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.MultiBranch;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Promotions;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Branch;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Server.Promotions;

public sealed partial class PromotionService
{
    /// <summary>
    /// Used both as the operation name for the authorization context and as the operation of the
    /// recorded security event.
    /// </summary>
    private const string ImportOperation = "promotions.central-import";

    private static class EventTypes
    {
        public const string PromotionPackageImported = "PromotionPackage";
    }

    public async Task<IReadOnlyList<PromotionSummaryDto>> ListAsync(bool includeArchived, CancellationToken ct)
    {
        // Archived rows are kept only when includeArchived is set. The rest sort active first,
        // then by higher priority, then by name.
        var all = await Promotions.AsNoTracking()
            .Where(p => includeArchived || !p.IsArchived)
            .OrderByDescending(p => p.IsActive)
            .ThenByDescending(p => p.Priority)
            .ThenBy(p => p.Name)
            .ToListAsync(ct);
        var names = await CreateProductLookupAsync(ct);
        var now = clock.Now;
        return all.Select(p => PromotionMapping.ToSummary(p, now, names)).ToList();
    }

    /// <summary>
    /// Merkezden gelen sıralı paketi deneme-doğrula veya yaz. Paket sürümü yerel sürümden büyük olmalı, aksi halde doğrulama hatasıdır.
    /// DryRun: DB'ye yazma yok — sayaçlar ve uyarılar gerçek içe aktarmayla aynı.
    /// Gerçek aktarma: aynı PackageId ise günceller, yoksa oluşturur; Source=CentralMenu olup artık pakette bulunmayan kampanyalar
    /// ARŞİVLENİR (silinmez — geçmiş fiş kaydı bunlara referans verebilir).
    /// </summary>
    public async Task<PromotionPackageResultDto> ImportPackageAsync(ImportPromotionPackageRequest request, CancellationToken ct)
    {
        var auth = await contexts.CreateAsync(ImportOperation, false, ct);
        auth.Require(Permission.ManageCampaigns);
        var (payload, packageJson) = PromotionPackageVerifier.Verify(request.Package, services.GetRequiredService<MenuPackageTrust>());
        // The tenant check runs only when the current license carries a TenantId. Without one, a
        // package for any tenant passes.
        if (services.GetRequiredService<ServerLicense>().Current.License?.TenantId is { } tenantId && tenantId != payload.TenantId)
            throw new DomainException("Kampanya paketi bu lisansın tenant'ına ait değil.");
        // Takes the first branch profile without any ordering. With no profile the code is null,
        // so any package that names branch codes is rejected. An empty BranchCodes list accepts
        // every branch.
        var branch = await db.BranchProfiles.AsNoTracking()
            .Select(b => b.BranchCode)
            .FirstOrDefaultAsync(ct);
        if (payload.BranchCodes.Count > 0 && !payload.BranchCodes.Any(c => string.Equals(c, branch, StringComparison.OrdinalIgnoreCase)))
            throw new DomainException("Kampanya paketi bu şube için değil.");
        var versionSetting = await db.IntegrationSettings.FirstOrDefaultAsync(x => x.Key == CentralVersionKey, ct);
        // A missing or unparsable stored version counts as 0. For example, stored 7 rejects
        // package version 7 and accepts 8, and after saving the stored text becomes "8".
        var stored = versionSetting is not null && long.TryParse(versionSetting.ValueJson, NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : 0;
        if (payload.Version <= stored)
            throw new DomainException(
                "Kampanya paketi sürümü ({0}) yerel sürümden ({1}) büyük olmalı — merkez paketi yeniden üretmeli.",
                payload.Version, stored);

        // All links are loaded once without tracking, and each id lookup below scans this
        // in-memory list.
        var links = await db.CentralMenuLinks.AsNoTracking().ToListAsync(ct);
        var warnings = new List<string>();

        // Central menu ids are read as this branch's ids through the menu package links; an id
        // with no link is dropped from the target and named in the warnings.
        Guid? MapLink(CentralMenuKind kind, Guid centralId) =>
            links.FirstOrDefault(l => l.Kind == kind && l.CentralId == centralId)?.LocalId;

        PromotionTargetDto ResolveRef(PromotionTargetDto target, string name)
        {
            List<Guid> Map(CentralMenuKind kind, List<Guid> ids)
            {
                var local = new List<Guid>();
                foreach (var id in ids)
                {
                    // For example, a target with three product ids, one of them unlinked, keeps
                    // two local ids and adds one warning naming the promotion and the dropped id.
                    if (MapLink(kind, id) is { } mapped) local.Add(mapped);
                    else warnings.Add($"{name}: merkez kaydı {id} bu şubede yok; kampanyadan çıkarıldı.");
                }
                return local;
            }

            return target with
            {
                ProductIds = Map(CentralMenuKind.Product, target.ProductIds),
                CategoryIds = Map(CentralMenuKind.Category, target.CategoryIds),
                ExcludedProductIds = Map(CentralMenuKind.Product, target.ExcludedProductIds),
            };
        }

        // Carries the importer's id, name and time together with every permission name into the
        // entity methods below.
        var opContext = new OpContext(auth.UserId, auth.UserName, PermissionNames.All, auth.Now);
        // These rows are tracked, and archived central rows are included, so UpdateCentral and
        // ArchiveCentral changes are picked up by SaveChangesAsync.
        var existing = await Promotions.Where(p => p.Source == PromotionSource.Central).ToListAsync(ct);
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
            // The rule is built with Guid.Empty as its id. The central id is passed separately to
            // CreateCentral.
            var rule = PromotionMapping.ToRule(translated, Guid.Empty);
            var problems = PromotionRuleValidator.Validate(rule);
            if (problems.Count > 0)
            {
                warnings.Add($"{d.Name}: merkezden gelen kampanya şube tarafında geçersiz çıktı ({string.Join(", ", problems)}) — bu kampanyayla tek tarafta çıkan çelişkiyi şubede çalışan motor taşıyor; merkez paketi yeniden üretmeli.");
                // A skipped promotion is not counted. Because its id is still in the payload, an
                // earlier local copy is neither updated nor archived.
                continue;
            }
            var current = existing.FirstOrDefault(p => p.CentralId == cp.Id);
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
        foreach (var removed in existing.Where(p => payload.Promotions.All(x => x.Id != p.CentralId)))
        {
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
            // Discards every pending add and modification from this import, and the stored version
            // stays unchanged, so a later real import of the same package still passes the version
            // check.
            db.ChangeTracker.Clear();
            return result;
        }

        var versionValue = payload.Version.ToString(CultureInfo.InvariantCulture);
        if (versionSetting is null)
            db.IntegrationSettings.Add(new IntegrationSetting(CentralVersionKey, versionValue, auth.Now, auth.UserName));
        else
            versionSetting.Set(versionValue, auth.Now, auth.UserName);

        // Logs the counts, the number of warnings, and the package JSON returned by the verifier
        // under PackageHash. It is saved in the same SaveChangesAsync as the promotions and the
        // new version.
        db.AddSecurityEvent(ImportOperation, EventTypes.PromotionPackageImported, payload.PackageId.ToString(),
            new { Version = payload.Version, PackageHash = packageJson, created, updated, archived, Warnings = warnings.Count });
        await db.SaveChangesAsync(ct);
        // The cache is invalidated only after the save succeeds. If saving throws, it is left
        // untouched.
        cache.Invalidate();
        return result;
    }
}
