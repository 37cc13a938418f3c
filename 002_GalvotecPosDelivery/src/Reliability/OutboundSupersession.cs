using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Relay;

namespace Galvotec.Pos.Delivery.Reliability;

/// <summary>
/// Bekleyen bir komutu gönderilmeden önce aynı ailedeki daha yeni komutlara göre son niyete taşır.
/// Daha yeni komut başarıyla gönderildiyse eski komut hiç gönderilmez; henüz gönderilmediyse onun yükü
/// bu komutla gönderilir. Statik sınıf: tablo veya disk erişimi yok; çağıran ilgili komutları besler.
/// </summary>
public static class OutboundSupersession
{
    public const string StoreSupersededNote =
        "Yerine geçti: daha yeni mağaza aç/kapa komutu gönderildi; bu komut gönderilmedi.";

    public const string MenuSupersededNote =
        "Yerine geçti: daha yeni menü gönderildi; bu komut gönderilmedi.";

    public const string ExpiredNote =
        "Süresi geçti: mağaza kapatma süresi gönderimden önce doldu; kapatma yerine \"Aç\" gönderildi.";

    /// <summary>Birbirinin yerine geçebilen, aynı aileden sayılan komut türleri.</summary>
    public static IReadOnlyList<OutboundCommandType> RelatedTypes(OutboundCommandType type) => type switch
    {
        OutboundCommandType.MenuPush or OutboundCommandType.ItemAvailability => new[]
        {
            OutboundCommandType.ItemAvailability,
            OutboundCommandType.MenuPush,
        },
        OutboundCommandType.StoreStatus => new[] { OutboundCommandType.StoreStatus },
        _ => Array.Empty<OutboundCommandType>(),
    };

    /// <summary>
    /// Bekleyen komutu türüne göre son niyete çevirir; değişiklik yoksa komut olduğu gibi döner.
    /// </summary>
    public static LatestIntentResult Resolve(OutboundCommand command, IEnumerable<RelatedCommand> related, DateTimeOffset now) =>
        command.Type switch
        {
            OutboundCommandType.ItemAvailability => ItemAvailabilitySupersession.Resolve(command, related),
            OutboundCommandType.MenuPush => ResolveMenu(command, related.ToList()),
            OutboundCommandType.StoreStatus => ResolveStore(command, related.ToList(), now),
            _ => LatestIntentResult.Unchanged(command),
        };

    /// <summary>Aynı türden, sırası komuttan büyük en yeni komut.</summary>
    private static RelatedCommand? LatestNewer(OutboundCommand command, IEnumerable<RelatedCommand> related) =>
        related.Where(n => n.Type == command.Type && n.Sequence > command.Sequence)
            .OrderByDescending(n => n.Sequence)
            .Select(n => (RelatedCommand?)n)
            .FirstOrDefault();

    /// <summary>Menü komutu: daha yeni menü gönderildiyse geçilir; değilse en yeni menü yükü, ondan sonra
    /// gelen ürün durumu komutlarının değerleri uygulanarak gönderilir.</summary>
    private static LatestIntentResult ResolveMenu(OutboundCommand command, IReadOnlyList<RelatedCommand> related)
    {
        var latest = LatestNewer(command, related);
        if (latest is { State: OutboundCommandState.Succeeded })
        {
            // The "menu" label marks the whole menu as already delivered.
            return new LatestIntentResult(null, new[] { "menu" }, Array.Empty<string>(), MenuSupersededNote);
        }

        // A newer menu that is still pending becomes the base payload that this command sends.
        var (basisSequence, payload) = latest is { } newerMenu
            ? (newerMenu.Sequence, newerMenu.PayloadJson)
            : (command.Sequence, command.PayloadJson);

        // Menü tabanından sonraki ürün durumu komutları (yalnız ürünler, seçenekler değil) menüye işlenir.
        var availability = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Availability changes only after the base menu are applied; the base menu already
        // reflects the earlier ones.
        foreach (var n in related.Where(n => n.Type == OutboundCommandType.ItemAvailability && n.Sequence > basisSequence)
                     .OrderBy(n => n.Sequence))
        {
            foreach (var change in ItemAvailabilitySupersession.Parse(n.PayloadJson).Where(c => !c.IsOption))
            {
                // When several later commands change the same product, the newest one wins.
                availability[change.PosProductCode] = change.IsAvailable;
            }
        }

        // Returning here avoids deserializing the menu when nothing can change.
        if (latest == null && availability.Count == 0)
        {
            return LatestIntentResult.Unchanged(command);
        }

        var snapshot = DeliveryJson.Deserialize<MenuSnapshot>(payload) ?? new MenuSnapshot();
        var acknowledged = new List<string>();
        foreach (var product in snapshot.AllProducts())
        {
            // Only products whose value actually differs are rewritten and listed.
            if (availability.TryGetValue(product.PosProductCode, out var isAvailable) && product.IsAvailable != isAvailable)
            {
                product.IsAvailable = isAvailable;
                acknowledged.Add(product.PosProductCode);
            }
        }

        // Later changes that match the menu leave it unchanged, unless a newer base was adopted.
        if (latest == null && acknowledged.Count == 0)
        {
            return LatestIntentResult.Unchanged(command);
        }

        var localized = command.WithPayload(DeliveryJson.Serialize(snapshot));
        // "menu" is prepended only when the payload came from a newer menu.
        List<string> rewritten = latest != null ? ["menu", .. acknowledged] : acknowledged;
        return new LatestIntentResult(localized, Array.Empty<string>(), rewritten, null);
    }

    private static LatestIntentResult ResolveStore(OutboundCommand command, IReadOnlyList<RelatedCommand> related, DateTimeOffset now)
    {
        var latest = LatestNewer(command, related);
        if (latest is { State: OutboundCommandState.Succeeded })
        {
            return new LatestIntentResult(null, new[] { "store" }, Array.Empty<string>(), StoreSupersededNote);
        }

        var payload = latest?.PayloadJson ?? command.PayloadJson;
        // The closure is timed from the creation of the command whose payload is used. For
        // example, a 30-minute close created at 10:00 and sent at 10:12 leaves 18 minutes.
        var storeAt = latest?.CreatedAt ?? command.CreatedAt;
        var request = DeliveryJson.Deserialize<StoreStatusRequest>(payload);
        // Only timed closures are adjusted; an open, or a close without a duration, passes through
        // unchanged.
        if (request is { IsOpen: false, CloseForMinutes: > 0 })
        {
            var remaining = storeAt + TimeSpan.FromMinutes(request.CloseForMinutes.Value) - now;
            if (remaining <= TimeSpan.Zero)
            {
                // Kapatma süresi bekleme sırasında dolduysa kapatma yerine açma gönderilir.
                var opened = new StoreStatusRequest { IsOpen = true, Channels = request.Channels };
                return new LatestIntentResult(
                    command.WithPayload(DeliveryJson.Serialize(opened)),
                    Array.Empty<string>(),
                    new[] { "store" },
                    ExpiredNote);
            }

            // Rounding up keeps a partial minute, so 17.2 remaining minutes are sent as 18 and
            // never cut short.
            var remainingMinutes = (int)Math.Ceiling(remaining.TotalMinutes);
            // If no whole minute has passed, the value stays the same and nothing is rewritten.
            if (remainingMinutes < request.CloseForMinutes.Value)
            {
                // Beklerken geçen süre kadar kapatma süresi kısaltılır.
                request.CloseForMinutes = remainingMinutes;
                return new LatestIntentResult(
                    command.WithPayload(DeliveryJson.Serialize(request)),
                    Array.Empty<string>(),
                    new[] { "store" },
                    null);
            }
        }

        // Reached when the newer command is a closure not yet shortened, or is not a timed
        // closure.
        if (latest != null)
        {
            // Daha yeni komut henüz gönderilmedi: onun yükü bu komutla gönderilir.
            return new LatestIntentResult(command.WithPayload(payload), Array.Empty<string>(), new[] { "store" }, null);
        }

        return LatestIntentResult.Unchanged(command);
    }
}
