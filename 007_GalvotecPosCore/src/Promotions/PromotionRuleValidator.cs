/*
 * Checks a promotion rule and returns its error messages in Turkish, with an empty list meaning
 * the rule passed. Validate first runs the checks common to every rule, such as name, label,
 * priority, channels and limits, then runs the checks for the rule's Kind. RequireTarget and
 * RequireReward hold the target and reward checks that several kinds share. All messages go into
 * one local list, and duplicates are removed before it is returned.
 */
namespace Galvotec.Pos.Core.Promotions;

/// <summary>
/// Bir kampanya kuralının bütünlük denetimi; bulunan hataların iletilerini döndürür.
/// </summary>
public static class PromotionRuleValidator
{
    public const int MaxNameLength = 80;
    public const int MaxReceiptLabelLength = 40;

    public static IReadOnlyList<string> Validate(PromotionRule rule)
    {
        // Every check adds to this list and none returns early, so one call reports all the
        // problems it finds at once.
        List<string> errors = new();

        if (string.IsNullOrWhiteSpace(rule.Name))
        {
            Add("Kampanya adı boş olamaz.", errors);
        }
        else if (rule.Name.Trim().Length > MaxNameLength)
        {
            Add($"Kampanya adı en çok {MaxNameLength} karakter olabilir.", errors);
        }

        // A null label passes, and the label is measured untrimmed, unlike the name.
        if (rule.ReceiptLabel is { Length: > MaxReceiptLabelLength })
        {
            Add($"Fiş açıklaması en çok {MaxReceiptLabelLength} karakter olabilir.", errors);
        }

        if (!Enum.IsDefined(rule.Kind))
        {
            Add("Kampanya türü geçersiz.", errors);
        }

        // Both bounds are inclusive, so -1000 and 1000 are accepted.
        if (rule.Priority is < -1000 or > 1000)
        {
            Add("Öncelik −1000 ile 1000 arasında olmalı.", errors);
        }

        if (rule.Channels.Count == 0)
        {
            Add("En az bir satış kanalı seçilmeli.", errors);
        }

        // These relational patterns match only when a value is present and below the bound, so an
        // unset limit is not reported.
        if (rule.MaxApplicationsPerOrder is < 1)
        {
            Add("Adisyon başına kullanım sınırı en az 1 olmalı.", errors);
        }

        if (rule.MaxUsesPerDay is < 1)
        {
            Add("Günlük kullanım sınırı en az 1 olmalı.", errors);
        }

        if (rule.MaxDiscountPerOrder is <= 0m)
        {
            Add("Adisyon başına en çok indirim sıfırdan büyük olmalı.", errors);
        }

        if (rule.MinimumOrderAmount is < 0m)
        {
            Add("En az adisyon tutarı negatif olamaz.", errors);
        }

        PromotionSchedule schedule = rule.Schedule;
        // The order of dates is checked only when both are set, and equal start and end dates are
        // allowed.
        if (schedule is not null && schedule.StartDate is { } start && schedule.EndDate is { } end && end < start)
        {
            Add("Bitiş tarihi başlangıçtan önce olamaz.", errors);
        }

        // Staff limits are checked only for rules that need staff; otherwise their values are
        // ignored.
        if (rule.RequiresStaff)
        {
            if (rule.StaffDailyLimitAmount is <= 0m)
            {
                Add("Personel günlük tutar sınırı sıfırdan büyük olmalı.", errors);
            }

            if (rule.StaffDailyLimitCount is < 1)
            {
                Add("Personel günlük kullanım sınırı en az 1 olmalı.", errors);
            }
        }

        // Kinds with no case here, including an undefined Kind already reported above, get no
        // kind-specific checks.
        switch (rule.Kind)
        {
            case PromotionKind.ItemDiscount:
                RequireTarget(rule.Target, "İndirim uygulanacak ürün ya da kategori seçilmeli.", errors);
                RequireReward(rule.RewardKind, rule.RewardValue, allowFixed: true, errors);
                break;

            case PromotionKind.Bundle:
                // The error needs both conditions, so a single component with quantity 2 passes,
                // as do two components of quantity 1 each. With no components, the count is 0 and
                // the sum is 0, so the error is raised.
                if (rule.Components.Count < 2 &&
                    rule.Components.Sum(c => c.Quantity) < 2)
                {
                    Add("Paket en az iki bileşenden (ya da iki adetten) oluşmalı.", errors);
                }

                // Each faulty component adds the same message again, and the Distinct call at the
                // end collapses these repeats into one.
                foreach (BundleComponent component in rule.Components)
                {
                    if (component.Quantity is < 1 or > 20)
                    {
                        Add("Paket bileşeni adedi 1–20 olmalı.", errors);
                    }

                    if (component.Target.IsEmpty)
                    {
                        Add("Her paket bileşeninde ürün ya da kategori seçilmeli.", errors);
                    }
                }

                RequireReward(rule.RewardKind, rule.RewardValue, allowFixed: true, errors);
                break;

            case PromotionKind.BuyXPayY:
                RequireTarget(rule.Target, "Kampanya ürünü ya da kategorisi seçilmeli.", errors);
                if (rule.BuyQuantity is < 2 or > 50)
                {
                    Add("Alınan adet 2–50 olmalı.", errors);
                }

                // The paid count must be at least 1 and below the bought count: with buy 3, pay 2
                // passes and pay 3 fails.
                if (rule.PayQuantity < 1 || rule.PayQuantity >= rule.BuyQuantity)
                {
                    Add("Ödenen adet 1 ile alınan adetten bir eksik arasında olmalı.", errors);
                }

                break;

            case PromotionKind.BuyXGetY:
                RequireTarget(rule.Target, "Tetik ürün ya da kategori seçilmeli.", errors);
                if (rule.BuyQuantity is < 1 or > 50)
                {
                    Add("Alınması gereken adet 1–50 olmalı.", errors);
                }

                if (rule.GiftQuantity is < 1 or > 10)
                {
                    Add("Hediye adedi 1–10 olmalı.", errors);
                }

                // Only these two gift selections need extra data; any other selection adds no
                // message here.
                switch (rule.GiftSelection)
                {
                    case GiftSelection.FixedProduct when rule.GiftProductId is null:
                        Add("Hediye ürünü seçilmeli.", errors);
                        break;
                    case GiftSelection.Cheapest when rule.GiftTarget is null || rule.GiftTarget.IsEmpty:
                        Add("Hediye ürün(ler)i ya da kategorisi seçilmeli.", errors);
                        break;
                }

                break;

            case PromotionKind.NthItemDiscount:
                RequireTarget(rule.Target, "Kampanya ürünü ya da kategorisi seçilmeli.", errors);
                if (rule.NthItem is < 2 or > 20)
                {
                    Add("N değeri 2–20 olmalı.", errors);
                }

                RequireReward(rule.RewardKind, rule.RewardValue, allowFixed: true, errors);
                break;

            case PromotionKind.BasketDiscount:
                if (rule.Tiers.Count == 0)
                {
                    Add("En az bir sepet kademesi (eşik + indirim) girilmeli.", errors);
                }

                if (rule.Tiers.Count > 10)
                {
                    Add("En çok 10 kademe tanımlanabilir.", errors);
                }

                foreach (BasketTier tier in rule.Tiers)
                {
                    if (tier.Threshold < 0m)
                    {
                        Add("Kademe eşiği negatif olamaz.", errors);
                    }

                    // FixedPrice is rejected here with a message specific to basket rules, so only
                    // Percent and Amount tiers reach RequireReward.
                    if (tier.Kind == PromotionRewardKind.FixedPrice)
                    {
                        Add("Sepet kampanyasında sabit fiyat kullanılamaz (yüzde ya da tutar).", errors);
                    }
                    else
                    {
                        RequireReward(tier.Kind, tier.Value, allowFixed: false, errors);
                    }
                }

                // Repeated thresholds shrink the distinct count, as with thresholds 100, 100 and
                // 200, which give 2 distinct values against 3 tiers.
                if (rule.Tiers.Select(t => t.Threshold).Distinct().Count() != rule.Tiers.Count)
                {
                    Add("Kademe eşikleri birbirinden farklı olmalı.", errors);
                }

                break;
        }

        // Distinct keeps the first occurrence of each message, so messages stay in the order the
        // checks ran.
        return errors.Distinct().ToList();
    }

    private static void Add(string message, List<string> list) => list.Add(message);

    private static void RequireTarget(
        PromotionTarget target,
        string message,
        List<string> list)
    {
        if (target.IsEmpty)
        {
            Add(message, list);
        }
    }

    /// <summary>
    /// The cases are tried in order, so a FixedPrice reward is rejected when it is not allowed
    /// before its value is looked at. A percent must lie above 0 and at most 100, and an amount
    /// must be above 0. A fixed price of 0 is accepted. Valid kinds with acceptable values fall
    /// through to the empty cases, and any reward kind not listed in the enum gets the
    /// invalid-format message.
    /// </summary>
    private static void RequireReward(
        PromotionRewardKind kind,
        decimal value,
        bool allowFixed,
        List<string> list)
    {
        switch (kind)
        {
            case PromotionRewardKind.Percent when value is <= 0m or > 100m:
                Add("İndirim yüzdesi 0'dan büyük, 100'den küçük ya da eşit olmalı.", list);
                break;
            case PromotionRewardKind.Amount when value <= 0m:
                Add("İndirim tutarı sıfırdan büyük olmalı.", list);
                break;
            case PromotionRewardKind.FixedPrice when !allowFixed:
                Add("Bu türde sabit fiyat kullanılamaz.", list);
                break;
            case PromotionRewardKind.FixedPrice when value < 0m:
                Add("Sabit fiyat negatif olamaz.", list);
                break;
            case PromotionRewardKind.Percent:
            case PromotionRewardKind.Amount:
            case PromotionRewardKind.FixedPrice:
                break;
            default:
                Add("İndirim biçimi geçersiz.", list);
                break;
        }
    }
}
