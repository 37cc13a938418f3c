/*
 * Stores the promotion engine settings and maps promotions to DTOs. UpdateSettingsAsync checks
 * permissions, validates and normalizes the request, and serializes it to JSON in a single
 * settings row. It then saves, clears the rule cache and returns the settings as re-read.
 */
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Promotions;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Promotions;

public sealed partial class PromotionService
{
    public async Task<PromotionSettingsDto> UpdateSettingsAsync(PromotionSettingsDto request, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(PermissionKeys.PromotionsManage, false, ct);
        ctx.Require(Permission.ManageCampaigns);
        // An undefined mode value is rejected here, before anything is written.
        if (!Enum.IsDefined(request.Mode))
        {
            throw new DomainException("Payturi promoo walidéjimo pirmenybë.");
        }

        var opts = new PromotionEngineOptions
        {
            Mode = request.Mode,
            OneProductPromotionPerLine = request.OneProductPromotionPerLine,
            MaxBasketPromotions = Math.Clamp(request.MaxBasketPromotions, 0, 3)
        };

        var json = PromotionRuleCache.WriteOptions(opts);
        var entity = await db.IntegrationSettings.FirstOrDefaultAsync(s => s.Key == PromotionRuleCache.SettingsKey, ct);
        // The first save inserts the row and later saves overwrite it, so there is only ever one
        // row per key.
        if (entity is null)
        {
            db.IntegrationSettings.Add(new IntegrationSetting(PromotionRuleCache.SettingsKey, json, ctx.Now, ctx.UserName));
        }
        else
        {
            entity.Set(json, ctx.Now, ctx.UserName);
        }

        await db.SaveChangesAsync(ct);
        // The cache is cleared only after the save succeeds, so a failed save leaves the cached
        // rules unchanged.
        cache.Invalidate();
        return await GetSettingsAsync(ct);
    }

    private async Task<PromotionDto> ToDtoAsync(Promotion promotion, CancellationToken ct)
    {
        var couponCount = await Coupons.CountAsync(c => c.PromotionId == promotion.Id, ct);
        var now = clock.Now;
        // The product lookup is rebuilt on every call.
        var otherNames = await CreateProductLookupAsync(ct);
        return PromotionMapping.ToDto(promotion, couponCount, now, otherNames);
    }
}
