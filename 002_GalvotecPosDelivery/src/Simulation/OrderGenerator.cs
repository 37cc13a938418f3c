/*
 * Builds random delivery orders for a channel and store, together with the menu mapping those
 * orders depend on. One MenuSnapshot (the caller's or the bundled sample) feeds both MappingFor
 * and Next. Both translate POS codes through ChannelItemId, so a store mapped with
 * MappingFor(channel) can resolve every product and option id that Next puts on an order for that
 * channel. Next takes all its random values from one shared Random and reads time from the
 * injected TimeProvider. With a fixed seed, a controlled clock and the same call order, the orders
 * repeat.
 */
using System.Globalization;
using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Simulation;

/// <summary>
/// Generates plausible random channel orders for demos and tests.
/// Items are drawn from the bundled sample menu so they always map — an
/// unmapped line would (correctly) reject the whole order downstream.
/// </summary>
public sealed class OrderGenerator
{
    private static readonly string[] FirstNames =
    [
        "Ayşe", "Mehmet", "Zeynep", "Ahmet", "Elif", "Mustafa", "Fatma",
        "Emre", "Selin", "Burak", "Deniz", "Cem", "Merve", "Can", "Ece", "Oğuz",
    ];

    private static readonly string[] LastNames =
        ["Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Yıldız", "Aydın", "Öztürk", "Arslan", "Doğan", "Kılıç", "Koç"];

    /// <summary>
    /// Each tuple holds a district, neighbourhood, street and a centre coordinate. Next picks one
    /// tuple per order and shifts both coordinates by up to ±0.005 degrees, so addresses cluster
    /// around these points.
    /// </summary>
    private static readonly (string District, string Neighborhood, string Street, double Lat, double Lon)[] Places =
    [
        ("Kadıköy",    "Caferağa",     "Moda Cd.",      40.9862, 29.0270),
        ("Kadıköy",    "Fenerbahçe",   "Bağdat Cd.",    40.9719, 29.0396),
        ("Beşiktaş",   "Sinanpaşa",    "Ihlamurdere Cd.", 41.0447, 29.0040),
        ("Üsküdar",    "Mimar Sinan",  "Hakimiyeti Milliye Cd.", 41.0256, 29.0153),
        ("Ataşehir",   "Atatürk",      "Ataşehir Blv.", 40.9923, 29.1244),
        ("Şişli",      "Mecidiyeköy",  "Büyükdere Cd.", 41.0672, 28.9925),
        ("Bakırköy",   "Kartaltepe",   "İncirli Cd.",   40.9850, 28.8720),
        ("Maltepe",    "Bağlarbaşı",   "Bağdat Cd.",    40.9350, 29.1300),
    ];

    /// <summary>
    /// Three of the seven entries are empty strings, and Next turns an empty pick into a null Note.
    /// About 3 in 7 generated orders therefore carry no note.
    /// </summary>
    private static readonly string[] Notes =
        ["Zile basmayın, bebek uyuyor.", "Bol peçete lütfen.", "Acı sos ekleyin.", "Kapıya bırakabilirsiniz.", "", "", ""];

    /// <summary>
    /// Next draws every random value from this one instance in a fixed order. Adding, removing or
    /// reordering a draw shifts every later value for a given seed, which changes the orders a
    /// seeded replay produces.
    /// </summary>
    private readonly Random _rng;
    private readonly TimeProvider _time;
        /// <summary>
        /// Next increments this with Interlocked.Increment, so the first order gets 1. The value is
        /// written as five digits into ChannelOrderId, keeping ids from one generator distinct even
        /// within the same second.
        /// </summary>
        private int _sequence;

    public OrderGenerator(
        int? seed = null,
        TimeProvider? time = null,
        MenuSnapshot? menu = null)
    {
        // A null seed gives an unseeded Random. Any seed value makes the draw sequence repeatable.
        _rng = seed is null ? new Random() : new Random(seed.Value);
        // Injecting a TimeProvider other than the system clock lets tests fix the instant that
        // every order timestamp is derived from.
        _time = time ?? TimeProvider.System;
        Menu = menu ?? SampleMenu();
    }

    /// <summary>The menu orders sample their items from (and its product/option mapping).</summary>
    public MenuSnapshot Menu { get; }

    /// <summary>The bundled demo menu: categories, products, option groups and the
    /// per-channel mapping that proves channel-specific IDs can differ.</summary>
    public static MenuSnapshot SampleMenu()
    {
        // Every product uses this 10% rate except the cola, which sets 20% explicitly.
        const decimal vat = 10m;
        return new MenuSnapshot
        {
            Categories =
            [
                new MenuCategory
                {
                    Code = "BURGER", Name = "Burgerler", SortOrder = 1,
                    Products =
                    [
                        new MenuProduct
                        {
                            PosProductCode = "P100", Name = "Klasik Burger", Price = 245m, VatRate = vat,
                            OptionGroups =
                            [
                                new MenuOptionGroup
                                {
                                    // Min and Max are both 1, and Next uses Min as the pick count
                                    // whenever Min is above zero. Every generated Klasik Burger
                                    // line therefore carries exactly one doneness option.
                                    Code = "PISME", Name = "Pişme Derecesi", Min = 1, Max = 1,
                                    Options =
                                    [
                                        new MenuOption { PosProductCode = "O100", Name = "Az Pişmiş", Price = 0 },
                                        new MenuOption { PosProductCode = "O101", Name = "Orta", Price = 0 },
                                        new MenuOption { PosProductCode = "O102", Name = "İyi Pişmiş", Price = 0 },
                                    ],
                                },
                                new MenuOptionGroup
                                {
                                    Code = "EKSTRA", Name = "Ekstralar", Min = 0, Max = 3,
                                    Options =
                                    [
                                        new MenuOption { PosProductCode = "O110", Name = "Cheddar", Price = 30 },
                                        new MenuOption { PosProductCode = "O111", Name = "Karamelize Soğan", Price = 25 },
                                    ],
                                },
                            ],
                        },
                        new MenuProduct { PosProductCode = "P101", Name = "Tavuk Burger", Price = 210m, VatRate = vat },
                    ],
                },
                new MenuCategory
                {
                    Code = "PIDE", Name = "Pide & Lahmacun", SortOrder = 2,
                    Products =
                    [
                        new MenuProduct { PosProductCode = "P200", Name = "Kıymalı Pide", Price = 190m, VatRate = vat },
                        new MenuProduct { PosProductCode = "P201", Name = "Lahmacun", Price = 85m, VatRate = vat },
                    ],
                },
                new MenuCategory
                {
                    Code = "ICECEK", Name = "İçecekler", SortOrder = 3,
                    Products =
                    [
                        new MenuProduct { PosProductCode = "P300", Name = "Ayran (30 cl)", Price = 35m, VatRate = vat },
                        new MenuProduct { PosProductCode = "P301", Name = "Kola (33 cl)", Price = 50m, VatRate = 20m },
                    ],
                },
            ],
        };
    }

    /// <summary>Channel-side item id for a POS product. Each channel uses a different
    /// format so the demo visibly exercises per-channel mapping tables.</summary>
    public static string ChannelItemId(DeliveryChannelKind channel, string posCode) => channel switch
    {
        // Yemeksepeti keeps the POS code, Getir-style "g"+lowercase, Trendyol numeric.
        DeliveryChannelKind.Yemeksepeti => posCode,
        DeliveryChannelKind.GetirYemek => "g" + posCode.ToLowerInvariant(),
        DeliveryChannelKind.TrendyolYemek => (100000 + int.Parse(posCode[1..], CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture),
        _ => "m-" + posCode,
    };

    /// <summary>The mapping entries to push to a restaurant for one channel,
    /// product and options — what a POS uploads right after a menu push.</summary>
    public IEnumerable<MenuMappingEntry> MappingFor(DeliveryChannelKind channel)
    {
        // Each product yields its own entry first, then one entry per option across all its option
        // groups. Only option entries set Kind to MenuItemKind.Option; product entries leave Kind
        // at its default.
        foreach (var product in Menu.AllProducts())
        {
            // ChannelItemId produces the channel-side id. For TrendyolYemek, "P100" becomes 100000
            // + 100 = "100100". For GetirYemek it becomes "gp100". For TrendyolYemek, any code
            // whose text after the first character is not an integer makes int.Parse throw.
            yield return new MenuMappingEntry
            {
                Channel = channel,
                ChannelItemId = ChannelItemId(channel, product.PosProductCode),
                PosProductCode = product.PosProductCode,
            };
            foreach (var option in product.OptionGroups.SelectMany(static g => g.Options))
            {
                yield return new MenuMappingEntry
                {
                    Channel = channel,
                    ChannelItemId = ChannelItemId(channel, option.PosProductCode),
                    PosProductCode = option.PosProductCode,
                    Kind = MenuItemKind.Option,
                };
            }
        }
    }

    /// <summary>Builds the next random order for a channel/store. Timestamps come from
    /// the generator's own clock so a replayed simulation is deterministic.</summary>
    public DeliveryOrder Next(
        DeliveryChannelKind channel,
        string channelStoreId,
        FulfillmentType? fulfillment = null,
        PaymentKind? payment = null)
    {
        // The current time is read once here, and the order id, PlacedAt, ReceivedAt, AcceptBy and
        // EstimatedDeliveryAt are all derived from this single instant.
        var now = _time.GetUtcNow();
        var seq = Interlocked.Increment(ref _sequence);
        var place = Places[_rng.Next(Places.Length)];
        var first = FirstNames[_rng.Next(FirstNames.Length)];
        var last = LastNames[_rng.Next(LastNames.Length)];
        // Random.Next excludes its upper bound. The result is "05", then 30–55, then seven digits
        // from 1000000 to 9999998, for example 05421234567.
        var phoneRaw = $"05{_rng.Next(30, 56)}{_rng.Next(1000000, 9999999)}";

        // The first draw gives 55% restaurant courier; the remaining 45% splits 90/10, so about
        // 40.5% channel courier and 4.5% customer pickup.
        var fulfil = fulfillment
            ?? (_rng.NextDouble() < 0.55
                ? FulfillmentType.RestaurantCourier
                : _rng.NextDouble() < 0.9 ? FulfillmentType.ChannelCourier : FulfillmentType.CustomerPickup);
        // 70% online; the remaining 30% splits as 15% cash, 10.5% card and 4.5% meal voucher,
        // each nested draw using a fresh random number.
        var pay = payment
            ?? (_rng.NextDouble() < 0.7
                ? PaymentKind.OnlinePaid
                : _rng.NextDouble() < 0.5 ? PaymentKind.CashOnDelivery : _rng.NextDouble() < 0.7 ? PaymentKind.CardOnDelivery : PaymentKind.MealVoucherOnDelivery);

        // DisplayCode is a letter A–Z followed by 10–98. PlacedAt lands 5–59 seconds before now.
        // Yemeksepeti orders get 10 minutes to accept and other channels get 5.
        var order = new DeliveryOrder
        {
            Channel = channel,
            ChannelOrderId = $"SIM-{channel}-{now:yyyyMMddHHmmss}-{seq:D5}-{_rng.Next(1000, 9999)}",
            DisplayCode = $"{(char)('A' + _rng.Next(26))}{_rng.Next(10, 99)}",
            ChannelStoreId = channelStoreId,
            PlacedAt = now.AddSeconds(-_rng.Next(5, 60)),
            ReceivedAt = now,
            AcceptBy = now.AddMinutes(channel == DeliveryChannelKind.Yemeksepeti ? 10 : 5),
            Fulfillment = fulfil,
            Note = Notes[_rng.Next(Notes.Length)] is { Length: > 0 } n ? n : null,
            Customer = new DeliveryCustomer
            {
                // Name & phone are masked; the raw number is kept only as the
                // courier contact for restaurant-delivered orders.
                Name = PiiMasking.MaskName(first, last),
                PhoneMasked = PiiMasking.MaskPhone(phoneRaw),
                ContactPhone = fulfil == FulfillmentType.RestaurantCourier ? phoneRaw : null,
            },
            EstimatedMinutes = _rng.Next(25, 50),
            Payment = new DeliveryPayment
            {
                Kind = pay,
                Description = pay == PaymentKind.OnlinePaid ? "Online ödendi" : "Kapıda ödeme",
            },
        };
        // EstimatedMinutes is assigned 25–49 in the initializer just above, so Value is present.
        // The estimated delivery time is that many minutes after now.
        order.EstimatedDeliveryAt = now.AddMinutes(order.EstimatedMinutes!.Value);

        // Only restaurant-courier orders receive an address. Channel-courier and pickup orders
        // leave Address unset, in the same way that ContactPhone is kept only for
        // restaurant-courier orders.
        if (fulfil == FulfillmentType.RestaurantCourier)
        {
            order.Address = new DeliveryAddress
            {
                Line1 = $"{place.Street} No:{_rng.Next(1, 220)}",
                Neighborhood = place.Neighborhood,
                District = place.District,
                City = "İstanbul",
                Apartment = $"{_rng.Next(1, 40)}",
                Floor = $"{_rng.Next(0, 9)}",
                Door = $"{_rng.Next(1, 30)}",
                Location = new GeoLocation(
                    place.Lat + (_rng.NextDouble() - 0.5) * 0.01,
                    place.Lon + (_rng.NextDouble() - 0.5) * 0.01),
            };
        }

        // Lines always come from the generator's OWN menu (the caller's store
        // must have been mapped with MappingFor(channel)); a line that does not
        // resolve against the restaurant mapping rejects the order downstream.
        var allProducts = Menu.AllProducts().ToList();
        // One to three distinct products are chosen. The products are sorted by a random key and
        // the first few are taken, so no product appears twice in one order. Each chosen line then
        // gets a quantity of 1 or 2.
        var distinctCount = _rng.Next(1, 4);
        foreach (var product in allProducts.OrderBy(_ => _rng.Next()).Take(distinctCount))
        {
            var quantity = _rng.Next(1, 3);
            var line = new DeliveryOrderLine
            {
                ChannelProductId = ChannelItemId(channel, product.PosProductCode),
                Name = product.Name,
                Quantity = quantity,
                UnitPrice = product.Price,
            };
            foreach (var group in product.OptionGroups)
            {
                // Groups with a minimum always get exactly Min options. Otherwise up to two are
                // drawn, capped by Max. For EKSTRA (Min 0, Max 3) this is Next(0, Math.Min(2, 3) +
                // 1), which picks 0, 1 or 2 extras. Drawing no more options than the group holds
                // keeps Take within range.
                var pickCount = group.Min > 0 ? group.Min : _rng.Next(0, Math.Min(2, group.Max) + 1);
                foreach (var option in group.Options.OrderBy(_ => _rng.Next()).Take(pickCount))
                {
                    line.Options.Add(new DeliveryOrderOption
                    {
                        ChannelOptionId = ChannelItemId(channel, option.PosProductCode),
                        Name = option.Name,
                        GroupName = group.Name,
                        Price = option.Price,
                    });
                }
            }

            // The line total is the unit price plus each option's price times its quantity,
            // multiplied by the line quantity and rounded. For example, two Lahmacun with no
            // options give 85 × 2 = 170.
            line.LineTotal = MoneyMath.Round(
                (product.Price + line.Options.Sum(o => o.Price * o.Quantity)) * quantity);
            order.Lines.Add(line);
        }

        var subtotal = MoneyMath.SumLines(order.Lines);
        // Only restaurant-courier orders pay the 19.90 delivery fee.
        var deliveryFee = fulfil == FulfillmentType.RestaurantCourier ? 19.90m : 0m;
        // About one order in five gets a discount of 10% of the subtotal. For example, a 170
        // subtotal with a restaurant courier and a discount gives 170 + 19.90 − 17 = 172.90.
        var discount = _rng.NextDouble() < 0.2 ? MoneyMath.Round(subtotal * 0.1m) : 0m;
        var total = MoneyMath.Round(subtotal + deliveryFee - discount);
        // Online-paid orders have nothing to collect at the door. Every other payment kind
        // collects the full total.
        order.Totals = new DeliveryTotals
        {
            Subtotal = subtotal,
            DeliveryFee = deliveryFee,
            Discount = discount,
            Total = total,
            CollectOnDelivery = pay == PaymentKind.OnlinePaid ? 0m : total,
        };
        if (pay == PaymentKind.CashOnDelivery)
        {
            // The total is rounded up to the next multiple of 100 as the note the customer will
            // pay with. For example, 172.90 becomes 200, while an exact 300 stays 300.
            order.Payment.ChangeFor = Math.Ceiling(total / 100m) * 100m;
        }

        return order;
    }

}
