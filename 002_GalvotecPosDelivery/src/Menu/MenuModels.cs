/*
 * Holds a POS-built menu (categories, products, option groups, options) and a two-way table
 * between POS product codes and delivery-channel item ids, keyed by channel, channel store and
 * item kind. Incoming orders pass through ApplyTo, which writes POS codes onto lines and options
 * and reports what stayed unmapped. Outgoing data passes through Resolve for availability changes
 * and ResolveMenu for a whole menu. Every lookup tries the exact store id first and then the "*"
 * entry, so a store-specific mapping overrides a channel-wide one.
 */
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Menu;

/// <summary>POS'un kendi ürün kataloğu üzerinden kurulan dışa aktarılan menü.</summary>
public sealed class MenuSnapshot
{
    public string Currency { get; set; } = "TRY";
    public List<MenuCategory> Categories { get; set; } = new();

    /// <summary>
    /// Flattens the products of all categories in category order; it is evaluated lazily, so it
    /// sees Categories as they are at enumeration time.
    /// </summary>
    public IEnumerable<MenuProduct> AllProducts() => Categories.SelectMany(c => c.Products);
}

public sealed class MenuCategory
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public List<MenuProduct> Products { get; set; } = new();
}

public sealed class MenuProduct
{
    public string PosProductCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ChannelItemId { get; set; }
    public string? Description { get; set; }
    public decimal Price { get; set; }
    public decimal? VatRate { get; set; }
    public bool IsAvailable { get; set; } = true;
    public string? ImageUrl { get; set; }
    public List<MenuOptionGroup> OptionGroups { get; set; } = new();
}

public sealed class MenuOptionGroup
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Min { get; set; }
    public int Max { get; set; } = 1;
    public List<MenuOption> Options { get; set; } = new();
}

public sealed class MenuOption
{
    public string PosProductCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ChannelItemId { get; set; }
    public decimal Price { get; set; }
    public bool IsAvailable { get; set; } = true;
}

/// <summary>Ürün/opsiyon bazında müsaitlik değişikliği.</summary>
public sealed class ItemAvailabilityChange
{
    public string PosProductCode { get; set; } = string.Empty;
    public string? ChannelItemId { get; set; }
    public bool IsAvailable { get; set; }
    public DateTimeOffset? UnavailableUntil { get; set; }
    /// <summary>
    /// Decides whether Resolve looks the code up as an Option mapping or a Product mapping.
    /// </summary>
    public bool IsOption { get; set; }
}

/// <summary>POS kodu ↔ kanal ürün kimliği eşlemesi.</summary>
public sealed class MenuMappingEntry
{
    public string PosProductCode { get; set; } = string.Empty;
    public string ChannelItemId { get; set; } = string.Empty;
    public DeliveryChannelKind Channel { get; set; }
    /// <summary>
    /// "*" makes the entry apply to every store of the channel; Add also turns a blank store into
    /// "*", and both lookups fall back to it.
    /// </summary>
    public string ChannelStoreId { get; set; } = "*";
    public MenuItemKind Kind { get; set; } = MenuItemKind.Product;
}

/// <summary>Eşleme sonucu: eşleşmeyen ürün/opsiyon listeleri.</summary>
public sealed class MappingReport
{
    public List<string> UnmappedProducts { get; } = new();
    public List<string> UnmappedOptions { get; } = new();
    public bool IsComplete => UnmappedProducts.Count == 0 && UnmappedOptions.Count == 0;
}

public sealed class MenuMappingTable
{
    /// <summary>
    /// Maps a channel item id to a POS code and serves incoming orders; _toChannel holds the
    /// reverse direction for outgoing menus and availability, and Add writes both together.
    /// </summary>
    private readonly Dictionary<(DeliveryChannelKind, string store, string channelItemId, MenuItemKind), string> _toPos = new();
    private readonly Dictionary<(DeliveryChannelKind, string store, string posCode, MenuItemKind), string> _toChannel = new();

    public MenuMappingTable(IEnumerable<MenuMappingEntry>? entries = null)
    {
        if (entries is null) return;
        foreach (var e in entries) Add(e);
    }

    /// <summary>
    /// Counts only the channel-side keys; two entries that share a channel id but have different
    /// POS codes leave one key here and two in _toChannel.
    /// </summary>
    public int Count => _toPos.Count;

    public void Add(MenuMappingEntry e)
    {
        // A blank id or code throws, so one bad entry aborts the whole constructor.
        if (string.IsNullOrWhiteSpace(e.ChannelItemId) || string.IsNullOrWhiteSpace(e.PosProductCode))
            throw new ArgumentException("Eşlemede kanal ve POS kodu zorunludur.");
        var store = string.IsNullOrWhiteSpace(e.ChannelStoreId) ? "*" : e.ChannelStoreId;
        // Indexer assignment lets a later entry with the same key replace the earlier one instead
        // of throwing.
        _toPos[(e.Channel, store, e.ChannelItemId, e.Kind)] = e.PosProductCode;
        _toChannel[(e.Channel, store, e.PosProductCode, e.Kind)] = e.ChannelItemId;
    }

    public bool TryGetPosCode(DeliveryChannelKind channel, string channelStoreId, string channelItemId, MenuItemKind kind, out string posCode)
    {
        // Example: with ("*", A1) → P1 and (S9, A1) → P2 for the same channel and kind, store S9
        // gets P2 and store S3 falls back to P1; an id mapped under neither store returns false.
        if (_toPos.TryGetValue((channel, channelStoreId, channelItemId, kind), out posCode!)) return true;
        return _toPos.TryGetValue((channel, "*", channelItemId, kind), out posCode!);
    }

    public bool TryGetChannelItemId(DeliveryChannelKind channel, string channelStoreId, string posCode, MenuItemKind kind, out string channelItemId)
    {
        if (_toChannel.TryGetValue((channel, channelStoreId, posCode, kind), out channelItemId!)) return true;
        return _toChannel.TryGetValue((channel, "*", posCode, kind), out channelItemId!);
    }

    /// <summary>Sipariş satırları kanal kimliğinden POS kodlarına çevrilir.</summary>
    public MappingReport ApplyTo(DeliveryOrder order)
    {
        var report = new MappingReport();
        foreach (var line in order.Lines)
        {
            // Mutates the order in place; a found mapping overwrites any POS code the line already
            // had.
            if (TryGetPosCode(order.Channel, order.ChannelStoreId, line.ChannelProductId, MenuItemKind.Product, out var posCode))
            {
                line.PosProductCode = posCode;
            }
            else if (string.IsNullOrEmpty(line.PosProductCode))
            {
                // A line that already carries a POS code counts as mapped, so only lines with no
                // code at all are reported, in the form "id (name)".
                report.UnmappedProducts.Add(line.ChannelProductId + " (" + line.Name + ")");
            }
            // Removal options get no code and are never reported, which matches AllLinesMapped
            // accepting them unmapped.
            foreach (var opt in line.Options.Where(o => !o.IsRemoval))
            {
                // Option mappings are tried first and Product mappings second, so an option can
                // reuse a product's mapping.
                if (TryGetPosCode(order.Channel, order.ChannelStoreId, opt.ChannelOptionId, MenuItemKind.Option, out var optCode) ||
                    TryGetPosCode(order.Channel, order.ChannelStoreId, opt.ChannelOptionId, MenuItemKind.Product, out optCode))
                {
                    opt.PosProductCode = optCode;
                }
                else if (string.IsNullOrEmpty(opt.PosProductCode))
                {
                    report.UnmappedOptions.Add(opt.ChannelOptionId + " (" + opt.Name + ")");
                }
            }
        }
        return report;
    }

    /// <summary>Müsaitlik değişikliklerini kanal kimliklerine çevirir; <c>identityFallback</c> açıksa
    /// eşlenmeyen POS kodu kanal kimliği olarak kullanılır, değilse eşlenmeyenler listesine eklenir.</summary>
    public (List<ItemAvailabilityChange> Resolved, List<string> Unmapped) Resolve(
        DeliveryChannelKind channel, string channelStoreId,
        IEnumerable<ItemAvailabilityChange> changes, bool identityFallback = false)
    {
        var resolved = new List<ItemAvailabilityChange>();
        var unmapped = new List<string>();
        foreach (var c in changes)
        {
            var kind = c.IsOption ? MenuItemKind.Option : MenuItemKind.Product;
            if (TryGetChannelItemId(channel, channelStoreId, c.PosProductCode, kind, out var id))
            {
                // Results are fresh copies, so the caller's change objects are left unchanged.
                resolved.Add(Clone(c, id));
            }
            else if (identityFallback)
            {
                // Without a mapping, the POS code itself is sent as the channel id.
                resolved.Add(Clone(c, c.PosProductCode));
            }
            else
            {
                unmapped.Add(c.PosProductCode);
            }
        }
        return (resolved, unmapped);

        static ItemAvailabilityChange Clone(ItemAvailabilityChange c, string id) => new()
            { PosProductCode = c.PosProductCode, ChannelItemId = id, IsAvailable = c.IsAvailable, UnavailableUntil = c.UnavailableUntil, IsOption = c.IsOption };
    }

    /// <summary>Menü göndermeden önce ChannelItemId'leri eşlemeden gerçek kanal kimlikleriyle
    /// doldurur; eşleşmeyen ürün/seçenek ChannelItemId'siz kalır. Kaynak menü değişmez.</summary>
    public MenuSnapshot ResolveMenu(DeliveryChannelKind channel, string channelStoreId, MenuSnapshot menu)
    {
        // Derin kopya: kaynak snapshot dokunulmadan kanal kimlikleri atanır.
        var snap = System.Text.Json.JsonSerializer.Deserialize<MenuSnapshot>(
            System.Text.Json.JsonSerializer.Serialize(menu, DeliveryJson.Options), DeliveryJson.Options)!;
        foreach (var p in snap.AllProducts())
        {
            // Every product's id is overwritten and set to null when unmapped, so ids already
            // present in the source menu never survive into the copy.
            p.ChannelItemId = TryGetChannelItemId(channel, channelStoreId, p.PosProductCode, MenuItemKind.Product, out var pid) ? pid : null;
            // Options are looked up as Option kind only, without the fallback to Product mappings
            // that ApplyTo uses.
            foreach (var o in p.OptionGroups.SelectMany(g => g.Options))
                o.ChannelItemId = TryGetChannelItemId(channel, channelStoreId, o.PosProductCode, MenuItemKind.Option, out var oid) ? oid : null;
        }
        return snap;
    }
}
