/*
 * Picks the first active delivery zone that contains a location, then checks an order subtotal
 * against that zone's minimum and returns the zone's fee with the result.
 */
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Pos
{
    public sealed record ZoneCheckResult(
        bool InZone,
        DeliveryZone? Zone,
        bool MeetsMinimum,
        decimal Shortfall,
        decimal DeliveryFee);

    /// <summary>
    /// Adresin bölgesini çözer. Yalnız aktif bölgelere bakılır, öncelik sırasıyla;
    /// bölge dışı adres için <see cref="ZoneCheckResult.InZone"/> false döner.
    /// </summary>
    public sealed class DeliveryZoneResolver(IEnumerable<DeliveryZone> zones)
    {
        /// <summary>
        /// Filtered and sorted once at construction, so later changes to a zone's IsActive or
        /// Priority do not alter this list. OrderBy is stable, so zones with equal priority keep
        /// their input order.
        /// </summary>
        private readonly List<DeliveryZone> _zones = zones.Where(z => z.IsActive).OrderBy(z => z.Priority).ToList();

        public DeliveryZone? Resolve(GeoLocation location)
        {
            if (!location.IsValid)
            {
                return null;
            }
            return _zones.FirstOrDefault(z => z.Contains(location));
        }

        public ZoneCheckResult Check(GeoLocation? location, decimal orderSubtotal)
        {
            if (location is null)
            {
                return new ZoneCheckResult(false, null, false, 0m, 0m);
            }
            var zone = Resolve(location.Value);
            if (zone is null)
            {
                return new ZoneCheckResult(false, null, false, 0m, 0m);
            }
            // With a minimum of 150 and a subtotal of 120, the shortfall is 30 and MeetsMinimum is
            // false. A subtotal of 200 gives -50, which is clamped to 0 and meets the minimum.
            var shortfall = Math.Max(0m, MoneyMath.Round(zone.MinimumOrderAmount - orderSubtotal));
            return new ZoneCheckResult(true, zone, shortfall == 0m, shortfall, zone.DeliveryFee);
        }
    }
}
