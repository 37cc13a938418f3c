using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Reliability;

/// <summary>
/// Ürün durumu komutlarının (<see cref="OutboundCommandType.ItemAvailability"/>) aynı bağlantıdaki
/// daha yeni komutlarca karşılanmasını ürün bazında çözer. Ürün ve seçenek aynı kodu taşısa da
/// ayrı anahtarlarla tutulur; farklı ürünlerin komutları birbirini etkilemez.
/// </summary>
public static class ItemAvailabilitySupersession
{
    public const string SupersededNote =
        "Yerine geçti: yükteki ürünlerin daha yeni ürün durumu komutları gönderildi; bu komut gönderilmedi.";

    /// <summary>
    /// <paramref name="newer"/>: Aynı bağlantının ilgili komutları; yalnız sırası <paramref name="command"/>'dan
    /// büyük olanlar dikkate alınır. Başarıyla gönderilmiş daha yeni bir komutun kapsadığı ürünler yükten
    /// düşülür; henüz gönderilmemiş daha yeni bir komutun kapsadığı ürünler onun değeriyle yeniden yazılır.
    /// </summary>
    public static LatestIntentResult Resolve(OutboundCommand command, IEnumerable<RelatedCommand> newer)
    {
        // Keyed by the option flag and the code together, so a product and an option sharing a
        // code never supersede each other.
        var latest = new Dictionary<(bool Option, string Code), (ItemAvailabilityChange Intent, OutboundCommandState State)>();
        // Ascending sequence order means that, for each key, the last write here wins and the
        // newest command's intent stays in the map.
        foreach (var n in newer.Where(n => n.Sequence > command.Sequence).OrderBy(n => n.Sequence))
        {
            foreach (var intent in Intents(n))
            {
                // A menu push counts as a newer intent for every product it lists, because Intents
                // expands it into one change per product.
                latest[Key(intent)] = (intent, n.State);
            }
        }

        // With no newer intent for any key, the parse of the command's own payload is skipped.
        if (latest.Count == 0)
        {
            return LatestIntentResult.Unchanged(command);
        }

        var keep = new List<ItemAvailabilityChange>();
        var superseded = new List<string>();
        var followed = new List<string>();
        foreach (var change in Parse(command.PayloadJson))
        {
            if (!latest.TryGetValue(Key(change), out var hit))
            {
                keep.Add(change);
            }
            // Daha yeni komut başarıyla gönderildiyse bu ürünün eski durumu zaten karşılanmıştır.
            else if (hit.State == OutboundCommandState.Succeeded)
            {
                // Items covered by an already delivered newer command are dropped from the payload
                // and are not resent.
                followed.Add(change.PosProductCode);
            }
            else
            {
                // A newer command that is still pending gives its value, but this command sends
                // it, so the latest state goes out now.
                keep.Add(WithValueOf(change, hit.Intent));
                superseded.Add(change.PosProductCode);
            }
        }

        // Every item had no newer intent, so the payload is returned as it stands and is not
        // re-serialized.
        if (followed.Count == 0 && superseded.Count == 0)
        {
            return LatestIntentResult.Unchanged(command);
        }

        // A null command means every item was already covered and nothing is left to send.
        return new LatestIntentResult(
            keep.Count == 0 ? null : command.WithPayload(DeliveryJson.Serialize(keep)),
            followed,
            superseded,
            null);
    }

    /// <summary>
    /// Ölü harfe düşen <paramref name="sent"/> komutunun ürünlerinden, kuyrukta bekleyen bir komutça ya da
    /// başarıyla gönderilmiş daha yeni bir komutça karşılananları ayırır; kalanlar bildirime bırakılır.
    /// </summary>
    public static DeadLetterNoticeResult ForDeadLetterNotice(
        OutboundCommand sent,
        IEnumerable<RelatedCommand> others)
    {
        var latest = new Dictionary<(bool Option, string Code), OutboundCommandState>();
        var queuedKeys = new HashSet<(bool Option, string Code)>();
        // Only the dead-lettered command itself is skipped; older commands still count when they
        // are queued.
        foreach (var n in others.Where(n => n.Sequence != sent.Sequence).OrderBy(n => n.Sequence))
        {
            foreach (var intent in Intents(n))
            {
                if (n.Sequence > sent.Sequence)
                {
                    // Only commands newer than the dead letter can mark an item as covered by a
                    // successful send.
                    latest[Key(intent)] = n.State;
                }

                // A queued command of any age covers the item, because it will still be sent.
                if (n.State == OutboundCommandState.Pending)
                {
                    queuedKeys.Add(Key(intent));
                }
            }
        }

        if (latest.Count == 0 && queuedKeys.Count == 0)
        {
            return new DeadLetterNoticeResult(sent, Array.Empty<string>());
        }

        var keep = new List<ItemAvailabilityChange>();
        var superseded = new List<string>();
        foreach (var change in Parse(sent.PayloadJson))
        {
            // An item is covered if a queued command writes it, or if the newest later command
            // writing it succeeded. An older success is not enough.
            if (queuedKeys.Contains(Key(change)) ||
                latest.TryGetValue(Key(change), out var state) &&
                state == OutboundCommandState.Succeeded)
            {
                superseded.Add(change.PosProductCode);
                continue;
            }

            keep.Add(change);
        }

        if (superseded.Count == 0)
        {
            return new DeadLetterNoticeResult(sent, Array.Empty<string>());
        }

        return new DeadLetterNoticeResult(
            keep.Count == 0 ? null : sent.WithPayload(DeliveryJson.Serialize(keep)),
            superseded);
    }

    /// <summary>
    /// Menü gönderiminin ölü harf bildiriminde, menüden sonra ölü harfe düşmüş ürün durumu komutlarının
    /// ürünlerini menüdeki değerleriyle yeni bir ürün durumu komutu olarak iletir; başka bir komutça
    /// karşılanan ürünler geçilmiş sayılır.
    /// </summary>
    public static DeadLetterNoticeResult ForMenuDeadLetterNotice(
            OutboundCommand sentMenu,
            IEnumerable<RelatedCommand> others)
    {
        // Despite its name, this list keeps both older and newer commands; only the menu itself is
        // excluded.
        var newer = others.Where(n => n.Sequence != sentMenu.Sequence).ToList();

        var subscribed = new Dictionary<(bool Option, string Code), (long Sequence, DateTimeOffset GuaranteeAt)>();
        // Only item-availability commands that dead-lettered at or after the menu was created are
        // taken into account.
        foreach (var n in newer.Where(n => n.Type == OutboundCommandType.ItemAvailability && n.State == OutboundCommandState.DeadLettered &&
                     n.CompletedAt >= sentMenu.CreatedAt))
        {
            foreach (var intent in Parse(n.PayloadJson))
            {
                // For each key, the highest-sequence dead letter and its completion time become
                // the guard.
                if (!subscribed.TryGetValue(Key(intent), out var current) || current.Sequence < n.Sequence)
                {
                    // CompletedAt has a value here because the filter above compared it with the
                    // menu's creation time.
                    subscribed[Key(intent)] = (n.Sequence, n.CompletedAt!.Value);
                }
            }
        }

        if (subscribed.Count == 0)
        {
            return new DeadLetterNoticeResult(null, Array.Empty<string>());
        }

        var changes = newer
            .Select(n => new
            {
                n,
                Keys = Intents(n).Select(Key).ToHashSet(),
            })
            .ToList();
        var keep = new List<ItemAvailabilityChange>();
        var superseded = new List<string>();
        // The menu is wrapped as a related command only so that Intents can expand it into
        // per-product changes.
        var menu = new RelatedCommand(
            sentMenu.Sequence,
            OutboundCommandState.Succeeded,
            sentMenu.PayloadJson,
            OutboundCommandType.MenuPush,
            default,
            null);
        foreach (var change in Intents(menu))
        {
            if (!subscribed.TryGetValue(Key(change), out var guard))
            {
                continue;
            }

            // Bekleyen ya da ölü harften sonra başarıyla gönderilmiş bir komut aynı ürünü karşılıyorsa geçilir.
            if (changes.Any(x =>
                    x.Keys.Contains(Key(change)) &&
                    (x.n.State == OutboundCommandState.Pending ||
                     (x.n.State == OutboundCommandState.Succeeded &&
                      (x.n.Sequence > guard.Sequence || x.n.CompletedAt > guard.GuaranteeAt)))))
            {
                superseded.Add(change.PosProductCode);
            }
            else
            {
                keep.Add(change);
            }
        }

        // When every item is covered or no item is subscribed, no forwarded command is produced.
        if (keep.Count == 0)
        {
            return new DeadLetterNoticeResult(null, superseded);
        }

        var forwarded = sentMenu.WithPayload(DeliveryJson.Serialize(keep));
        // The forwarded command keeps the menu's identity but is retyped, so it goes out as item
        // availability.
        forwarded.Type = OutboundCommandType.ItemAvailability;
        return new DeadLetterNoticeResult(forwarded, superseded);
    }

    private static (bool Option, string Code) Key(ItemAvailabilityChange c) => (c.IsOption, c.PosProductCode);

    /// <summary>
    /// The command's own channel id is used first; the newer command's value and closure time are
    /// applied on top.
    /// </summary>
    private static ItemAvailabilityChange WithValueOf(ItemAvailabilityChange own, ItemAvailabilityChange latest) =>
        new()
        {
            PosProductCode = own.PosProductCode,
            ChannelItemId = own.ChannelItemId ?? latest.ChannelItemId,
            IsOption = own.IsOption,
            IsAvailable = latest.IsAvailable,
            UnavailableUntil = latest.UnavailableUntil,
        };

    /// <summary>
    /// A payload that deserializes to null is read as an empty change list.
    /// </summary>
    internal static List<ItemAvailabilityChange> Parse(string json) =>
        DeliveryJson.Deserialize<List<ItemAvailabilityChange>>(json) ?? new List<ItemAvailabilityChange>();

    /// <summary>Bir komutun yazdığı ürün durumları: menü gönderiminde menüdeki tüm ürünler,
    /// ürün durumu komutunda yükteki değişiklikler.</summary>
    internal static List<ItemAvailabilityChange> Intents(RelatedCommand n) =>
        n.Type switch
        {
            OutboundCommandType.MenuPush => (DeliveryJson.Deserialize<MenuSnapshot>(n.PayloadJson)?.AllProducts()
                    ?? Array.Empty<MenuProduct>())
                .Select(p => new ItemAvailabilityChange
                {
                    PosProductCode = p.PosProductCode,
                    ChannelItemId = p.ChannelItemId,
                    IsAvailable = p.IsAvailable,
                })
                .ToList(),
            OutboundCommandType.ItemAvailability => Parse(n.PayloadJson),
            _ => new List<ItemAvailabilityChange>(),
        };
}
