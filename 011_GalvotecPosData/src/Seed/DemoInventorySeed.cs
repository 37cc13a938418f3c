/*
 * Seeds demo stock data once, and only when the stock item table is empty and products exist. It
 * adds warehouses and suppliers, then 25 stock items kept in a name-keyed dictionary that every
 * later local function reads. Next it writes opening stock documents posted through StockPosting
 * with one shared on-hand map. Last it adds recipes for existing products or portions and stock
 * effects for existing modifiers, both looked up by exact name and skipped when absent. Changes
 * are saved in stages: items first, then each document, then recipes and effects together.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Data.Seed;

/// <summary>
/// Demo restoranına stok/reçete verisi açar (YALNIZ boş stok tablosunda):
/// 3 depo + 3 tedarikçi; 25 stok kalemi; mevcut ürün ve porsiyonlara
/// reçete; ürün/modifier stok etkileri; depolara açılış stoğu
/// (FIFO-bedelli giriş belgeleri), StockPosting üzerinden işlenir.
/// Yeniden çalıştırılabilir (idempotent): stok boşsa bir kez koşar.
/// Fiyatlar/miktarlar örnek niteliğindedir; admin düzenleyebilir.
/// </summary>
public static class DemoInventorySeed
{
    public static async Task SeedAsync(PosDbContext db, DateTimeOffset now, CancellationToken ct = default)
    {
        // Any existing stock item ends the run, so a second call does nothing once items have been
        // saved.
        if (await db.StockItems.AnyAsync(ct)) return;

        // Ürünler (seed'den) ve porsiyonlar — Include: JOIN'LI tek sorgu.
        var products = await db.Products.Include(p => p.Portions).ToListAsync(ct);
        // Returns before adding any warehouse or item when there are no products for recipes to
        // attach to.
        if (products.Count == 0) return;

        // Depolar (seed'deki Ana Depo + Mutfak + Bar).
        var main = await db.Warehouses.FirstOrDefaultAsync(w => w.IsDefault, ct);
        if (main is null)
        {
            main = new Warehouse("Ana Depo", WarehouseKind.Main, null, isDefault: true, sortOrder: 1);
            db.Warehouses.Add(main);
        }
        // Kitchen and Bar are added on every run that passes the guards, without a check for
        // existing warehouses of those names.
        var kitchen = new Warehouse("Mutfak", WarehouseKind.Kitchen, kitchenStation: "Mutfak", isDefault: false, sortOrder: 2);
        var bar = new Warehouse("Bar", WarehouseKind.Bar, kitchenStation: "Bar", isDefault: false, sortOrder: 3);
        db.Warehouses.AddRange(kitchen, bar);

        db.Suppliers.AddRange(
            new Supplier("Demo Et Toptan", "1234567890", null, "Kıyma, tavuk"),
            new Supplier("Demo Sebze Hali", null, null, "Günlük sebze"),
            new Supplier("Demo İçecek Dağıtım", "9876543210", null, "Koli içecek"));

        // Stok kalemleri.
        var items = new Dictionary<string, StockItem>();
        // Builds an item, then calls Update to set its minimum level, expiry tracking and home
        // warehouse id. It registers the item under its name and returns it so AddConversion can
        // be chained. A repeated name would replace the dictionary entry but still add both
        // entities.
        StockItem Each(string name, StockUnit unit, Warehouse home, string group,
            decimal? min = null, StockItemKind kind = StockItemKind.RawMaterial, bool expiry = false)
        {
            var i = new StockItem(name, unit, kind, null, group);
            i.Update(name, kind, null, group, null, min, expiry, home.Id, true);
            items[name] = i;
            db.StockItems.Add(i);
            return i;
        }

        // Kitchen — taze/hazırlık
        Each("Kırmızı mercimek", StockUnit.Kilogram, kitchen, "Bakliyat", 3);
        Each("Soğan", StockUnit.Kilogram, kitchen, "Sebze", 5);
        Each("Domates", StockUnit.Kilogram, kitchen, "Sebze", 5, expiry: true);
        Each("Sivri biber", StockUnit.Kilogram, kitchen, "Sebze", 2);
        Each("Salatalık", StockUnit.Kilogram, kitchen, "Sebze", 2);
        Each("Yeşillik", StockUnit.Piece, kitchen, "Sebze", 5);

        // Kitchen — et
        Each("Kuzu kıyma", StockUnit.Kilogram, kitchen, "Et", 3, expiry: true);
        Each("Dana kıyma", StockUnit.Kilogram, kitchen, "Et", 3, expiry: true);
        Each("Tavuk göğüs", StockUnit.Kilogram, kitchen, "Et", 3, expiry: true);

        // Kitchen — unlu mamul
        Each("Lavaş", StockUnit.Piece, kitchen, "Unlu mamul", 40);
        Each("Pide hamuru", StockUnit.Piece, kitchen, "Unlu mamul", 20, StockItemKind.RawMaterial);
        Each("Lahmacun hamuru", StockUnit.Piece, kitchen, "Unlu mamul", 30, StockItemKind.RawMaterial);

        // Kitchen — süt ürünü
        Each("Kaşar peyniri", StockUnit.Kilogram, kitchen, "Süt ürünü", 2, expiry: true)
            .AddConversion("Dilim", 0.02m);
        // A conversion factor is given in the item's base unit: "Koli (30)" is 30 pieces, so the
        // 120 opening eggs are 4 cases. Likewise a "Dilim" of cheese is 0.02 kg, so 6 kg is 300
        // slices.
        Each("Yumurta", StockUnit.Piece, kitchen, "Süt ürünü", 30)
            .AddConversion("Koli (30)", 30m);
        Each("Tereyağı", StockUnit.Kilogram, kitchen, "Süt ürünü", 1, expiry: true);
        Each("Süt", StockUnit.Liter, kitchen, "Süt ürünü", 5, expiry: true);

        // Kitchen — kuru gıda
        Each("Pirinç", StockUnit.Kilogram, kitchen, "Bakliyat", 3);
        Each("Toz şeker", StockUnit.Kilogram, kitchen, "Kuru gıda", 3);

        // Bar — içecek
        Each("Çay (dökme)", StockUnit.Kilogram, bar, "İçecek", 1);
        Each("Ayran 170 ml", StockUnit.Piece, bar, "İçecek", 24, StockItemKind.Resale, expiry: true)
            .AddConversion("Koli (24)", 24m);
        Each("Ayran 300 ml", StockUnit.Piece, bar, "İçecek", 12, StockItemKind.Resale, expiry: true)
            .AddConversion("Koli (12)", 12m);
        Each("Kola 33 cl", StockUnit.Piece, bar, "İçecek", 24, StockItemKind.Resale)
            .AddConversion("Koli (24)", 24m);
        // Su 50 cl uses a 12-piece case, so the 480 pieces opened in the main warehouse are 40
        // cases.
        Each("Su 50 cl", StockUnit.Piece, bar, "İçecek", 24, StockItemKind.Resale)
            .AddConversion("Koli (12)", 12m);
        Each("Şalgam 300 ml", StockUnit.Piece, bar, "İçecek", 12, StockItemKind.Resale);
        Each("Bira 50 cl", StockUnit.Piece, bar, "İçecek", 12, StockItemKind.Resale);

        // Persists warehouses, suppliers and items in one batch before any opening document refers
        // to them.
        await db.SaveChangesAsync(ct);

        // Açılış stoğu: depolara FIFO-bedelli giriş belgeleri.
        var ctx = OpContext.System(now);
        // The same Guid-keyed quantity map is passed to every StockPosting.Post call in this run.
        var onHand = new Dictionary<Guid, decimal>();
        // The document counter is pre-incremented per call, so Kitchen gets 1, Bar 2 and the main
        // warehouse 3.
        int no = 0;
        // Writes one Opening document per warehouse, with each line's cost as unit price and VAT
        // at 0. The movements come from StockPosting, and the document is saved before the next
        // call. An unknown item name throws KeyNotFoundException.
        async Task StockInAsync(Warehouse warehouse, params (string Item, decimal Qty, decimal Cost)[] lines)
        {
            // The date comes from the offset's local clock part (now.DateTime), not its UTC
            // instant.
            var doc = new StockDocument(StockDocumentType.Opening, ++no,
                DateOnly.FromDateTime(now.DateTime), warehouse.Id, ctx);
            doc.SetNote("Demo açılış stoğu");
            foreach (var (name, qty, cost) in lines)
                doc.AddLine(items[name], qty, unitPrice: cost, vatRate: 0);
            db.StockDocuments.Add(doc);
            // The id-keyed item map is rebuilt on each call from all items, not only the ones on
            // this document.
            db.StockMovements.AddRange(StockPosting.Post(doc, items.Values.ToDictionary(i => i.Id), onHand, ctx));
            await db.SaveChangesAsync(ct);
        }

        // Example value of one line: Kuzu kıyma 12 kg at 650.00 gives 7,800.00.
        await StockInAsync(kitchen,
            ("Kırmızı mercimek", 10m, 60.00m),
            ("Soğan", 15m, 20.00m),
            ("Domates", 20m, 30.00m),
            ("Sivri biber", 8m, 45.00m),
            ("Salatalık", 8m, 30.00m),
            ("Yeşillik", 30m, 10.00m),
            ("Kuzu kıyma", 12m, 650.00m),
            ("Dana kıyma", 10m, 550.00m),
            ("Tavuk göğüs", 10m, 220.00m),
            ("Lavaş", 200m, 4.00m),
            ("Pide hamuru", 100m, 8.00m),
            ("Lahmacun hamuru", 150m, 3.00m),
            ("Kaşar peyniri", 6m, 420.00m),
            ("Yumurta", 120m, 4.50m),
            ("Tereyağı", 4m, 480.00m),
            ("Süt", 20m, 35.00m),
            ("Pirinç", 10m, 70.00m),
            ("Toz şeker", 10m, 40.00m));

        await StockInAsync(bar,
            ("Çay (dökme)", 3m, 300.00m),
            ("Ayran 170 ml", 96m, 9.00m),
            ("Ayran 300 ml", 48m, 14.00m),
            ("Kola 33 cl", 120m, 22.00m),
            ("Su 50 cl", 240m, 4.00m),
            ("Şalgam 300 ml", 48m, 12.00m),
            ("Bira 50 cl", 48m, 75.00m));

        // Ana Depo açılış stoğu
        await StockInAsync(main,
            ("Kola 33 cl", 240m, 22.00m),
            ("Su 50 cl", 480m, 4.00m));

        // Reçeteler: ürün/porsiyon başına bileşenler.
        Product? Prod(string name) => products.FirstOrDefault(p => p.Name == name);

        // Finds the product by exact name and returns silently if it is absent. A null portion
        // name makes a product-level recipe. A named portion that does not exist also skips the
        // recipe. Each line becomes a tuple of item id, quantity, unit, a null Guid and waste, and
        // the scale goes to Update.
        void Recipe(string productName, string? portionName,
            decimal? scale, params (string Item, decimal Qty, StockUnit Unit, decimal Waste)[] lines)
        {
            var p = Prod(productName);
            if (p is null) return;
            Guid? portionId = portionName is null
                ? null
                : p.Portions.FirstOrDefault(x => x.Name == portionName)?.Id;
            if (portionName is not null && portionId is null) return;
            var r = new Core.Inventory.Recipe(p.Id, portionId);
            r.Update(scale, null, true);
            r.SetLines(lines.Select(l =>
                (items[l.Item].Id, l.Qty, (StockUnit?)l.Unit, (Guid?)null, l.Waste)));
            db.Recipes.Add(r);
        }

        // Recipe quantities are in grams or milliliters while the items are stocked in kilograms
        // or liters, so each line states its own unit.
        Recipe("Mercimek Çorbası", null, null,
            ("Kırmızı mercimek", 60m, StockUnit.Gram, 0m), ("Soğan", 20m, StockUnit.Gram, 10m),
            ("Tereyağı", 10m, StockUnit.Gram, 0m));

        Recipe("Adana Kebap", null, null,
            ("Kuzu kıyma", 180m, StockUnit.Gram, 5m),
            ("Lavaş", 1, StockUnit.Piece, 0m), ("Domates", 50m, StockUnit.Gram, 5m),
            ("Sivri biber", 30m, StockUnit.Gram, 10m), ("Soğan", 30m, StockUnit.Gram, 10m));
        // A portion recipe with scale 1.5 and no lines passes an empty line sequence to SetLines.
        Recipe("Adana Kebap", "1,5 Porsiyon", 1.5m); // ürün reçetesini 1,5 ile ölçekle

        Recipe("Urfa Kebap", null, null,
            ("Kuzu kıyma", 180m, StockUnit.Gram, 5m),
            ("Lavaş", 1, StockUnit.Piece, 0m), ("Domates", 50m, StockUnit.Gram, 5m),
            ("Soğan", 30m, StockUnit.Gram, 10m));
        Recipe("Urfa Kebap", "1,5 Porsiyon", 1.5m);

        Recipe("Tavuk Şiş", null, null,
            ("Tavuk göğüs", 200m, StockUnit.Gram, 8m),
            ("Lavaş", 1, StockUnit.Piece, 0m), ("Domates", 40m, StockUnit.Gram, 5m),
            ("Sivri biber", 20m, StockUnit.Gram, 10m));

        Recipe("Izgara Köfte", null, null,
            ("Dana kıyma", 180m, StockUnit.Gram, 0m), ("Soğan", 20m, StockUnit.Gram, 10m),
            ("Domates", 40m, StockUnit.Gram, 5m), ("Sivri biber", 20m, StockUnit.Gram, 10m));

        // Fractional piece quantities are allowed: 0.1 Yeşillik per lahmacun means the 30 opening
        // pieces cover 300 lahmacun if nothing else used them.
        Recipe("Lahmacun", null, null,
            ("Lahmacun hamuru", 1, StockUnit.Piece, 0m), ("Dana kıyma", 50m, StockUnit.Gram, 0m),
            ("Soğan", 15m, StockUnit.Gram, 10m), ("Domates", 20m, StockUnit.Gram, 5m),
            ("Sivri biber", 10m, StockUnit.Gram, 10m), ("Yeşillik", 0.1m, StockUnit.Piece, 0m));

        Recipe("Kaşarlı Pide", null, null,
            ("Pide hamuru", 1, StockUnit.Piece, 0m), ("Kaşar peyniri", 120m, StockUnit.Gram, 0m),
            ("Tereyağı", 10m, StockUnit.Gram, 0m));

        Recipe("Kıymalı Pide", null, null,
            ("Pide hamuru", 1, StockUnit.Piece, 0m), ("Dana kıyma", 120m, StockUnit.Gram, 0m),
            ("Soğan", 20m, StockUnit.Gram, 10m), ("Domates", 30m, StockUnit.Gram, 5m),
            ("Sivri biber", 15m, StockUnit.Gram, 10m));

        Recipe("Çoban Salata", null, null,
            ("Domates", 150m, StockUnit.Gram, 5m), ("Salatalık", 100m, StockUnit.Gram, 10m),
            ("Soğan", 30m, StockUnit.Gram, 10m), ("Sivri biber", 30m, StockUnit.Gram, 10m),
            ("Yeşillik", 0.2m, StockUnit.Piece, 0m));

        Recipe("Sütlaç", null, null,
            ("Süt", 250m, StockUnit.Milliliter, 0m), ("Pirinç", 30m, StockUnit.Gram, 0m),
            ("Toz şeker", 40m, StockUnit.Gram, 0m));

        // The two Ayran portions map to different resale items, and each consumes one piece.
        Recipe("Ayran", "Küçük", null, ("Ayran 170 ml", 1, StockUnit.Piece, 0m));
        Recipe("Ayran", "Büyük", null, ("Ayran 300 ml", 1, StockUnit.Piece, 0m));
        Recipe("Kola (33 cl)", null, null, ("Kola 33 cl", 1, StockUnit.Piece, 0m));
        Recipe("Su (50 cl)", null, null, ("Su 50 cl", 1, StockUnit.Piece, 0m));
        Recipe("Çay", null, null, ("Çay (dökme)", 3m, StockUnit.Gram, 0m), ("Toz şeker", 10m, StockUnit.Gram, 0m));
        Recipe("Şalgam", null, null, ("Şalgam 300 ml", 1, StockUnit.Piece, 0m));
        Recipe("Bira (50 cl)", null, null, ("Bira 50 cl", 1, StockUnit.Piece, 0m));

        // Modifier stok etkileri (demo modifier'ların beklenen adlarıyla).
        var modifiers = await db.Modifiers.ToListAsync(ct);

        // Looks the modifier up by exact name and adds no effect when it is missing. An unknown
        // item name still throws.
        void ModEffect(string modifierName, string item, decimal qty, StockUnit unit)
        {
            var m = modifiers.FirstOrDefault(x => x.Name == modifierName);
            if (m is not null)
                db.ModifierStockEffects.Add(
                    new ModifierStockEffect(m.Id, items[item].Id, qty, unit, null));
        }

        ModEffect("Ekstra kaşar", "Kaşar peyniri", 30m, StockUnit.Gram);
        ModEffect("Yumurta", "Yumurta", 1m, StockUnit.Piece);
        ModEffect("Ekstra lavaş", "Lavaş", 1m, StockUnit.Piece);
        ModEffect("Közlenmiş biber", "Sivri biber", 40m, StockUnit.Gram);
        // Negative quantities record removal modifiers, such as 20 g less onion for "Soğansız".
        ModEffect("Soğansız", "Soğan", -20m, StockUnit.Gram);
        ModEffect("Domatessiz", "Domates", -30m, StockUnit.Gram);
        ModEffect("Biber olmasın", "Sivri biber", -20m, StockUnit.Gram);

        // Recipes and modifier effects are saved together in this final batch.
        await db.SaveChangesAsync(ct);
    }
}
