using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Pos
{
    /// <summary>
    /// Teslimat bölgesi. Poligon verilmemişse yarıçapa düşer —
    /// küçük bir bayide ayrı bir harita düzenleyicisi ihtiyacı yok.
    /// </summary>
    public sealed class DeliveryZone
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;

        public GeoLocation? Center { get; set; }
        public double? RadiusKm { get; set; }

        /// <summary>Sıra önemli: köşeler sırayla bağlanır.</summary>
        public List<GeoLocation> Polygon { get; set; } = [];

        public int EstimatedMinutes { get; set; } = 30;
        public decimal MinimumOrderAmount { get; set; }
        public decimal DeliveryFee { get; set; }

        /// <summary>Çakışan bölgelerde kim kazanır — küçük=önce.</summary>
        public int Priority { get; set; } = 100;

        public bool Contains(GeoLocation p)
        {
            // At least three vertices are needed for an area; with fewer the radius test is used,
            // and with no center or radius the zone contains nothing.
            if (Polygon.Count >= 3)
            {
                return PointInPolygon(p, Polygon);
            }
            return Center is { } c && RadiusKm is { } r && c.DistanceKmTo(p) <= r;
        }

        /// <summary>Ray-casting. Enlem/boyuna yerel düzlem gibi davranır; kent ölçeğinde hata ihmal edilebilir.</summary>
        internal static bool PointInPolygon(GeoLocation p, IReadOnlyList<GeoLocation> poly)
        {
            var inside = false;
            // j trails i by one vertex and starts at the last, so the closing edge from last back
            // to first is also tested.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var xi = poly[i].Longitude; var yi = poly[i].Latitude;
                var xj = poly[j].Longitude; var yj = poly[j].Latitude;
                // The first condition ensures the edge straddles the point's latitude, so yj - yi
                // is never zero in the division. Each crossing to the east toggles inside; an odd
                // count means inside.
                var crosses = (yi > p.Latitude) != (yj > p.Latitude)
                              && p.Longitude < (xj - xi) * (p.Latitude - yi) / (yj - yi) + xi;
                if (crosses)
                {
                    inside = !inside;
                }
            }
            return inside;
        }
    }
}
