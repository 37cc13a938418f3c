using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// Arayüz geliştirme için sahte POS API uygulaması.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    public async Task<StockCoverReportDto?> GetExecutiveStockCoverReportAsync(CancellationToken ct)
    {
        // The report is built from the purchase suggestions, so an item appears here only if it
        // appears in one of the supplier groups there.
        var suggestions = await GetPurchaseSuggestionsAsync(null, null, null, true, ct);
        // The same "today" value is used to classify every row and is stored on the report, so the
        // classification and the report date cannot drift apart.
        var today = _today;
        List<StockCoverRowDto> list = suggestions.Suppliers
            .SelectMany(g => g.Lines)
            .Select(line => StockCoverRow(line, today))
            .OrderBy(r => (int)r.State)
            .ThenBy(r => r.DaysLeft ?? int.MaxValue)
            .ThenBy(r => r.Name, StringComparer.CurrentCulture)
            .ToList();
        // The critical, warning and unknown counts are taken from the same classified list, so
        // their sum never exceeds the total row count.
        return new StockCoverReportDto(today, list.Count, list.Count((StockCoverRowDto r) => r.State == StockCoverState.Urgent), list.Count((StockCoverRowDto r) => r.State == StockCoverState.Soon), list.Count((StockCoverRowDto r) => r.State == StockCoverState.NoData), list);
    }

    private IEnumerable<PromotionDefinitionDto> CreateDemoPromotions()
    {
        // Each promotion is yielded only when its category or product can be resolved, so the demo
        // list can be shorter than five entries; the basket-tier promotion is always returned.
        if (CategoryIdByName(baa.gaz.aQb()) is Guid happyHourCategoryId)
        {
            yield return new PromotionDefinitionDto
            {
                Name = baa.gaz.BqI(),
                ReceiptLabel = baa.gaz.Bqi(),
                Template = PromotionTemplate.HappyHour,
                Kind = PromotionKind.ItemDiscount,
                Target = new PromotionTargetDto
                {
                    CategoryIds = new List<Guid>(1) { happyHourCategoryId }
                },
                RewardValue = 20m,
                Schedule = new PromotionScheduleDto
                {
                    Days = new List<DayOfWeek>(5)
                    {
                        DayOfWeek.Monday,
                        DayOfWeek.Tuesday,
                        DayOfWeek.Wednesday,
                        DayOfWeek.Thursday,
                        DayOfWeek.Friday
                    },
                    TimeWindows = new List<PromotionTimeWindowDto>(1)
                    {
                        new PromotionTimeWindowDto
                        {
                            // The happy hour applies from 15:00 to 18:00, Monday to Friday only.
                            Start = new TimeOnly(15, 0),
                            End = new TimeOnly(18, 0)
                        }
                    }
                }
            };
        }

        // The combo needs two categories, one per bundle component, so it is skipped unless both
        // are found.
        if (CategoryIdByName(baa.gaz.aTj()) is Guid firstCategoryId && CategoryIdByName(baa.gaz.aTI()) is Guid secondCategoryId)
        {
            yield return new PromotionDefinitionDto
            {
                Name = baa.gaz.BqJ(),
                ReceiptLabel = baa.gaz.Bqj(),
                Template = PromotionTemplate.Bundle,
                Kind = PromotionKind.Bundle,
                IsActive = false,
                Components = new List<BundleComponentDto>(2)
                {
                    new BundleComponentDto
                    {
                        Target = new PromotionTargetDto
                        {
                            CategoryIds = new List<Guid>(1) { firstCategoryId }
                        },
                        Label = baa.gaz.BqK()
                    },
                    new BundleComponentDto
                    {
                        Target = new PromotionTargetDto
                        {
                            CategoryIds = new List<Guid>(1) { secondCategoryId }
                        },
                        Label = baa.gaz.Bqk()
                    }
                },
                RewardKind = PromotionRewardKind.Percent,
                RewardValue = 10m
            };
        }

        // Buy three, pay for two: with a quantity of 3, one unit is free.
        if (ProductIdByName(baa.gaz.alY()) is Guid bundleProductId)
        {
            yield return new PromotionDefinitionDto
            {
                Name = baa.gaz.BqL(),
                ReceiptLabel = baa.gaz.Bql(),
                Template = PromotionTemplate.Bundle,
                Kind = PromotionKind.BuyXGetY,
                Target = new PromotionTargetDto
                {
                    ProductIds = new List<Guid>(1) { bundleProductId }
                },
                BuyQuantity = 3,
                PayQuantity = 2
            };
        }

        // The free-gift promotion uses the same category lookup as the first combo component, and
        // it is also created inactive.
        if (CategoryIdByName(baa.gaz.aTj()) is Guid giftCategoryId && ProductIdByName(baa.gaz.alU()) is Guid giftProductId)
        {
            yield return new PromotionDefinitionDto
            {
                Name = baa.gaz.BqM(),
                ReceiptLabel = baa.gaz.Bqm(),
                Template = PromotionTemplate.Gift,
                Kind = PromotionKind.FreeQuantity,
                IsActive = false,
                Target = new PromotionTargetDto
                {
                    CategoryIds = new List<Guid>(1) { giftCategoryId }
                },
                BuyQuantity = 2,
                GiftSelection = GiftSelection.FixedProduct,
                GiftProductId = giftProductId
            };
        }

        yield return new PromotionDefinitionDto
        {
            Name = baa.gaz.BqN(),
            ReceiptLabel = baa.gaz.to(),
            Template = PromotionTemplate.BasketThreshold,
            Kind = PromotionKind.BasketDiscount,
            Tiers = new List<BasketTierDto>(2)
            {
                new BasketTierDto
                {
                    // The tiers are listed in ascending threshold order: a 500 basket gets value
                    // 5, a 1000 basket gets value 10.
                    Threshold = 500m,
                    Value = 5m
                },
                new BasketTierDto
                {
                    Threshold = 1000m,
                    Value = 10m
                }
            }
        };
    }

    /// <summary>
    /// This method yields one effect per stored line for the modifier; it yields nothing when the
    /// modifier has no lines, and it does not throw.
    /// </summary>
    private IEnumerable<ModifierStockEffectDto> GetModifierStockEffects(Guid modifierId)
    {
        // If the modifier is not found in any group, a fallback name is used instead of failing.
        string modifierName = _modifierGroups.Values
            .SelectMany((ModifierGroupDto mg) => mg.Modifiers)
            .FirstOrDefault((ModifierDto m) => m.Id == modifierId)?.Name ?? baa.gaz.all();
        // Because the result is lazy and each row gets a fresh Guid, enumerating it twice produces
        // different ids for the same effect.
        foreach (ModifierStockEffectLineRequest line in _modifierStockEffects.GetValueOrDefault(modifierId) ?? new List<ModifierStockEffectLineRequest>())
        {
            DemoStockItem? stockItem = _stockItems.GetValueOrDefault(line.StockItemId);
            // When the stock item is unknown, both its unit label and its name fall back to the
            // same default text.
            string unitLabel = stockItem != null ? ResolveUnit(stockItem, line.Unit, line.ConversionId).Item2 : baa.gaz.all();
            yield return new ModifierStockEffectDto(Guid.NewGuid(), modifierId, modifierName, line.StockItemId, stockItem?.Name ?? baa.gaz.all(), line.Quantity, line.Unit, line.ConversionId, unitLabel);
        }
    }
}
