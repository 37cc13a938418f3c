/*
 * Seeds one demo promotion per template when the host starts, only if the Demo:SeedPromotions
 * setting is true and the promotions table is empty. StartAsync loads category and product ids
 * keyed by name, passes them to DemoRules to build rules, stores each rule as an inactive
 * Promotion in a single save, and then invalidates PromotionRuleCache. Any failure other than
 * cancellation is logged and does not stop startup.
 */
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Promotions;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Promotions;

/// <summary>
/// Засевает образцы акций — по одной демо-акции на каждый шаблон,
/// чтобы оператор видел приём готовыми, а не собирал с нуля.
/// Только переключателем Demo:SeedPromotions и только разово (уже есть любая акция —
/// ничего не делаем).
/// </summary>
public sealed class PromotionDemoSeeder(
    IServiceProvider services,
    IConfiguration configuration,
    ILogger<PromotionDemoSeeder> logger) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // A missing setting reads as false, so seeding is off unless it is configured.
        if (!configuration.GetValue<bool>("Demo:SeedPromotions"))
        {
            return;
        }

        try
        {
            // A scope is created because the hosted service has no request scope of its own to
            // resolve the DbContext and the rule cache from.
            using var scope = services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            // Any existing promotion blocks seeding, whether it was seeded or created by an
            // operator. A second start therefore adds nothing.
            if (await db.Set<Promotion>().AnyAsync(cancellationToken))
            {
                return;
            }

            // When names are duplicated, they collapse to whichever id the query returns first,
            // because there is no ordering. This keeps ToDictionary from throwing on a repeated
            // key.
            var categories = (await db.Categories.AsNoTracking()
                    .Select(c => new { c.Name, c.Id })
                    .ToListAsync(cancellationToken))
                .GroupBy(c => c.Name)
                .ToDictionary(g => g.Key, g => g.First().Id);
            var products = (await db.Products.AsNoTracking()
                    .Select(p => new { p.Name, p.Id })
                    .ToListAsync(cancellationToken))
                .GroupBy(p => p.Name)
                .ToDictionary(g => g.Key, g => g.First().Id);

            // One context is shared by every Promotion.Create call in the loop below.
            var context = new OpContext(Guid.Empty, "Старт акций", PermissionNames.All, DateTimeOffset.Now);
            foreach (var rule in DemoRules(categories, products))
            {
                // Демо-акции ложатся выключенными: оператор сам включает то, что хочет
                // проверить, — иначе пересекающиеся акции сработали бы все сразу.
                db.Set<Promotion>().Add(Promotion.Create(rule with { IsActive = false }, context));
            }

            // All seeded promotions are written in one save, so either none or all of them are
            // stored.
            await db.SaveChangesAsync(cancellationToken);
            // The cache is invalidated only after the save succeeds, so the next read of rules
            // includes the new promotions.
            scope.ServiceProvider.GetRequiredService<PromotionRuleCache>().Invalidate();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Не удалось засеять демо-акции");
        }
    }

    /// <summary>
    /// There is nothing to release, because all work happens in StartAsync.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Builds rules lazily from name lookups. A rule is skipped whenever a category or product it
    /// needs is absent. The basket-threshold rule depends on no lookup and is always yielded, so
    /// the sequence is never empty.
    /// </summary>
    public static IEnumerable<PromotionRule> DemoRules(
        IReadOnlyDictionary<string, Guid> categories,
        IReadOnlyDictionary<string, Guid> products)
    {
        DayOfWeek[] weekdays =
        [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday];

        // The lookups return null instead of throwing, which lets each rule below be guarded by a
        // pattern match.
        Guid? Cat(string name) => categories.TryGetValue(name, out var id) ? id : null;
        Guid? Prod(string name) => products.TryGetValue(name, out var id) ? id : null;

        // Счастливые часы: пиво в будни с 15 до 18 — минус 20% на каждую позицию.
        if (Cat("Пиво") is { } beer)
        {
            // The rule is limited to the five weekdays from the array above and to a single window
            // from 15:00 to 18:00.
            yield return new PromotionRule
            {
                Name = "Счастливые часы", ReceiptLabel = "Счастливые часы",
                Template = PromotionTemplate.ProductDiscount, Kind = PromotionKind.ItemDiscount,
                Target = PromotionTarget.Categories(beer),
                RewardKind = PromotionRewardKind.Percent, RewardValue = 20m,
                Schedule = new PromotionSchedule
                {
                    Days = weekdays,
                    TimeWindows = [new PromotionTimeWindow(new TimeOnly(15, 0), new TimeOnly(18, 0))],
                },
            };
        }

        // Комбо «Мясной сет»: закуска + хлеб вместе — скидка 10% на набор.
        if (Cat("Холодные закуски") is { } firstCourses
            && Cat("Хлеб") is { } bread)
        {
            // Both categories must exist, and each component requires a quantity of one.
            yield return new PromotionRule
            {
                Name = "Мясной сет", ReceiptLabel = "Сет «Мясной»",
                Template = PromotionTemplate.Bundle, Kind = PromotionKind.Bundle,
                Components =
                [
                    new BundleComponent(PromotionTarget.Categories(firstCourses), 1, "Салат Оливье"),
                    new BundleComponent(PromotionTarget.Categories(bread), 1, "Хлеб ржаной"),
                ],
                RewardKind = PromotionRewardKind.Percent, RewardValue = 10m,
            };
        }

        // Акция 3 = 2: каждая третья штука товара в чеке — даром.
        if (Prod("Пиво") is { } beer2)
        {
            // The product is looked up in the product dictionary, separately from the category
            // with the same name. So this rule can appear without the first one, and the first one
            // can appear without this one.
            yield return new PromotionRule
            {
                Name = "Третья в подарок", ReceiptLabel = "3 = 2", Template = PromotionTemplate.BuyXPayY,
                Kind = PromotionKind.BuyXPayY, Target = PromotionTarget.Products(beer2),
                BuyQuantity = 3, PayQuantity = 2,
            };
        }

        // Подарок: за две позиции из категории — товар в подарок, сам добавляется в чек.
        if (Cat("Холодные закуски") is { } giftCategory
            && Prod("Стейк Рибай 300 г") is { } ribeye)
        {
            // This rule needs both the category and the fixed gift product. Buying two items from
            // the category yields one gift, which is added to the receipt automatically.
            yield return new PromotionRule
            {
                Name = "Стейк на компоненты", ReceiptLabel = "Стейк Рибай: компоненты",
                Template = PromotionTemplate.Gift, Kind = PromotionKind.BuyXGetY,
                Target = PromotionTarget.Categories(giftCategory),
                BuyQuantity = 2, GiftQuantity = 1,
                GiftSelection = GiftSelection.FixedProduct, GiftProductId = ribeye,
                AutoAddGift = true,
            };
        }

        // Корзина от 500 — скидка 5%, от 1000 — 10%.
        yield return new PromotionRule
        {
            Name = "Большой заказ", ReceiptLabel = "Большой заказ", Template = PromotionTemplate.BasketThreshold,
            Kind = PromotionKind.BasketDiscount,
            Tiers =
            [
                new BasketTier(500m, PromotionRewardKind.Percent, 5m),
                new BasketTier(1000m, PromotionRewardKind.Percent, 10m),
            ],
        };
    }
}
