/*
 * Seeds a POS database with its base data and an optional demo data set. EnsureBaseDataAsync adds
 * the default roles when the roles table is empty and a settings row when the settings table is
 * empty, then saves. SeedDemoAsync calls it first. If any user or product already exists, it skips
 * straight to DemoInventorySeed. Otherwise it builds users, areas and tables, modifier groups,
 * categories and products, and possibly a customer, then saves once before running
 * DemoInventorySeed. Related entities are linked through Id values read before anything is saved,
 * and existing tax rates of 10 and 20 percent are required.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Data.Seed;

public static class DbSeeder
{
    /// <summary>
    /// These role names also serve as lookup keys in SeedDemoAsync's role dictionary. The admin
    /// name is reused as the admin user's name.
    /// </summary>
    public const string AdminRoleName = "Yönetici";
    public const string CashierRoleName = "Kasiyer";
    public const string WaiterRoleName = "Garson";
    public const string DemoRestaurantName = "GALVOTEC Demo Lokanta";
    public const string MainWarehouseName = "Ana Depo";

    /// <summary>
    /// Roles are added only when no role exists at all, so a roles table holding any other role is
    /// left untouched. SaveChangesAsync runs even when nothing was added.
    /// </summary>
    public static async Task EnsureBaseDataAsync(PosDbContext db, string restaurantName, CancellationToken ct = default)
    {
        if (!await db.Roles.AnyAsync(ct))
        {
            db.Roles.AddRange(
                new Core.Entities.Role(AdminRoleName, PermissionNames.All, isSystem: true),
                new Core.Entities.Role(CashierRoleName, [], isSystem: false),
                new Core.Entities.Role(WaiterRoleName, [], isSystem: false));
        }
        if (!await db.Settings.AnyAsync(ct))
            db.Settings.Add(new RestaurantSettings(restaurantName));
        await db.SaveChangesAsync(ct);
    }

    public static async Task SeedDemoAsync(PosDbContext db, DateTimeOffset now, CancellationToken ct = default)
    {
        await EnsureBaseDataAsync(db, DemoRestaurantName, ct);

        // Any existing user or product counts as already seeded, so the whole menu block is
        // skipped. Inventory seeding still runs in that case.
        if (await db.Users.AnyAsync(ct) || await db.Products.AnyAsync(ct))
        {
            await DemoInventorySeed.SeedAsync(db, now, ct);
            return;
        }

        // ToDictionaryAsync throws on duplicate role names. The indexing below throws
        // KeyNotFoundException if any of the three names is missing, for example when roles were
        // created earlier under other names.
        var roles = await db.Roles.ToDictionaryAsync(r => r.Name, ct);

        // Users with fixed demo PINs
        db.Users.AddRange(
            new Core.Entities.User(AdminRoleName, "1111", roles[AdminRoleName].Id, now),
            new Core.Entities.User("Kasiyer Ayşe", "2222", roles[CashierRoleName].Id, now),
            new Core.Entities.User("Garson Mehmet", "3333", roles[WaiterRoleName].Id, now));

        // Areas / tables
        var salon = new Core.Floor.Area("Salon", 1);
        var bahce = new Core.Floor.Area("Bahçe", 2);
        db.Areas.AddRange(salon, bahce);
        // Adds six tables per area, S1–S6 and B1–B6. The third argument is 4 for S1–S4, 6 for
        // S5–S6 and 4 for every B table, and i is passed last.
        for (int i = 1; i <= 6; i++)
        {
            db.Tables.Add(new Core.Floor.Table(salon.Id, $"S{i}", i <= 4 ? 4 : 6, i));
            db.Tables.Add(new Core.Floor.Table(bahce.Id, $"B{i}", 4, i));
        }

        // --- Menu ---
        var taxes = await db.TaxRates.ToDictionaryAsync(t => t.RatePercent, ct);
        // Needs tax rates of exactly 10 and 20 percent. A missing rate throws
        // KeyNotFoundException, and duplicate rates make ToDictionaryAsync throw.
        Guid kdv10 = taxes[10m].Id, kdv20 = taxes[20m].Id;

        // Option and Remove modifiers are added with 0 as the third argument, while Extra
        // modifiers carry a positive amount such as 15 or 40.
        var grpDone = new ModifierGroup("Pişirme", 1, 1, 1);
        grpDone.AddModifier("Az pişmiş", ModifierKind.Option, 0, 1);
        grpDone.AddModifier("Orta", ModifierKind.Option, 0, 2);
        grpDone.AddModifier("İyi pişmiş", ModifierKind.Option, 0, 3);
        var grpRemove = new ModifierGroup("Çıkarılacaklar", 0, 0, 2);
        grpRemove.AddModifier("Soğansız", ModifierKind.Remove, 0, 1);
        grpRemove.AddModifier("Acısız", ModifierKind.Remove, 0, 2);
        grpRemove.AddModifier("Domatessiz", ModifierKind.Remove, 0, 3);
        grpRemove.AddModifier("Biber olmasın", ModifierKind.Remove, 0, 4);
        var grpExtra = new ModifierGroup("Ekstralar", 0, 3, 3);
        grpExtra.AddModifier("Ekstra lavaş", ModifierKind.Extra, 15, 1);
        grpExtra.AddModifier("Ekstra cacık", ModifierKind.Extra, 40, 2);
        grpExtra.AddModifier("Közlenmiş biber", ModifierKind.Extra, 25, 3);
        var grpPide = new ModifierGroup("Pide ekstraları", 0, 2, 4);
        grpPide.AddModifier("Ekstra kaşar", ModifierKind.Extra, 30, 1);
        grpPide.AddModifier("Yumurta", ModifierKind.Extra, 15, 2);
        db.ModifierGroups.AddRange(grpDone, grpRemove, grpExtra, grpPide);

        var cCorba = new Category("Çorbalar", 1, "#E8A33D", "Mutfak");
        var cIzgara = new Category("Izgaralar", 2, "#C0392B", "Mutfak");
        var cPide = new Category("Pide & Lahmacun", 3, "#D35400", "Fırın");
        var cSalata = new Category("Salata & Meze", 4, "#27AE60", "Mutfak");
        var cTatli = new Category("Tatlılar", 5, "#8E44AD", "Mutfak");
        var cIcecek = new Category("İçecekler", 6, "#2980B9", "Bar");
        db.Categories.AddRange(cCorba, cIzgara, cPide, cSalata, cTatli, cIcecek);

        int sort = 0;
        // Local helper that uses the 10 percent rate unless another tax Id is passed. It
        // increments the shared sort counter before use, so the first product gets 1 and the order
        // follows call order across all categories. It then adds the product to the context.
        Product P(Category c, string name, decimal price, Guid? tax = null)
        {
            var p = new Product(c.Id, name, price, tax ?? kdv10, ++sort);
            db.Products.Add(p);
            return p;
        }

        // Çorbalar
        foreach (var (n, pr) in new[] { ("Mercimek Çorbası", 90m), ("Ezogelin Çorbası", 90m), ("İşkembe Çorbası", 140m),
            ("Yayla Çorbası", 90m), ("Tavuk Suyu Çorbası", 100m) })
            P(cCorba, n, pr);

        // Izgaralar (porsiyon seçenekleri + pişirme/çıkarılacaklar/ekstra)
        foreach (var (n, pr) in new[] { ("Adana Kebap", 380m), ("Urfa Kebap", 380m) })
        {
            var p = P(cIzgara, n, pr);
            p.AddPortion("Tam", pr, 1);
            // For a base price of 380 this gives 380 * 1.5 - 30 = 540. The "Tam" portion repeats
            // the base price.
            p.AddPortion("1,5 Porsiyon", pr * 1.5m - 30m, 2);
            p.SetModifierGroups(new[] { grpRemove.Id, grpExtra.Id });
        }
        // The group Ids come from groups that are not yet saved, so the links rely on those Ids
        // already being set on the objects.
        P(cIzgara, "Kuzu Şiş", 450).SetModifierGroups(new[] { grpDone.Id, grpRemove.Id, grpExtra.Id });
        P(cIzgara, "Tavuk Şiş", 280).SetModifierGroups(new[] { grpRemove.Id, grpExtra.Id });
        P(cIzgara, "Izgara Köfte", 300).SetModifierGroups(new[] { grpRemove.Id, grpExtra.Id });
        P(cIzgara, "Tavuk Kanat", 260).SetModifierGroups(new[] { grpRemove.Id });
        P(cIzgara, "Kuzu Pirzola", 520).SetModifierGroups(new[] { grpDone.Id, grpExtra.Id });
        P(cIzgara, "Beyti Sarma", 420).SetModifierGroups(new[] { grpRemove.Id, grpExtra.Id });

        // Pide & Lahmacun
        P(cPide, "Lahmacun", 90).SetModifierGroups(new[] { grpRemove.Id });
        P(cPide, "Kıymalı Pide", 220).SetModifierGroups(new[] { grpPide.Id });
        P(cPide, "Kaşarlı Pide", 200).SetModifierGroups(new[] { grpPide.Id });
        P(cPide, "Karışık Pide", 260).SetModifierGroups(new[] { grpPide.Id });
        P(cPide, "Kuşbaşılı Pide", 280).SetModifierGroups(new[] { grpPide.Id });
        P(cPide, "Fındık Lahmacun (6'lı)", 150);

        // Salata & Meze
        P(cSalata, "Çoban Salata", 110);
        P(cSalata, "Mevsim Salata", 120);
        P(cSalata, "Gavurdağı Salata", 140);
        P(cSalata, "Haydari", 90);
        P(cSalata, "Acılı Ezme", 80);
        P(cSalata, "Humus", 100);
        P(cSalata, "Cacık", 70);

        // Tatlılar
        foreach (var (n, pr) in new[] { ("Künefe", 180m), ("Fıstıklı Baklava (4 dilim)", 220m), ("Sütlaç", 110m),
            ("Kazandibi", 110m), ("Dondurma (3 top)", 90m), ("Antep Katmeri", 200m) })
            P(cTatli, n, pr);

        // İçecekler
        var ayran = P(cIcecek, "Ayran", 35);
        ayran.AddPortion("Küçük", 35, 1);
        ayran.AddPortion("Büyük", 50, 2);
        P(cIcecek, "Çay", 20);
        P(cIcecek, "Türk Kahvesi", 70);
        P(cIcecek, "Kola (33 cl)", 60);
        P(cIcecek, "Gazoz", 50);
        P(cIcecek, "Şalgam", 45);
        P(cIcecek, "Su (50 cl)", 20);
        P(cIcecek, "Soda", 35);
        P(cIcecek, "Taze Portakal Suyu", 90);
        // Beer is the only product that overrides the default and uses the 20 percent rate.
        P(cIcecek, "Bira (50 cl)", 180, kdv20);

        // Açık fiyat örneği
        var acik = P(cIcecek, "Çeşitli", 0);
        // The product is created at price 0 through P and then updated in place. Passing
        // acik.SortOrder keeps the position P assigned.
        acik.Update(cIcecek.Id, "Çeşitli", "Fiyatı satışta girilir", 0, kdv10, null, "999", null, true, acik.SortOrder, true);

        // Demo customer (only when field encryption is configured)
        if (FieldEncryption.IsConfigured)
        {
            var ahmet = new Core.Customers.Customer("Ahmet Yılmaz", "0532 111 22 33", now);
            ahmet.Update("Ahmet Yılmaz", "0532 111 22 33", null, "Demo müşteri", true, 5000m, true);
            ahmet.AddAddress("Ev", "Atatürk Cad. No: 16 D: 3", "Osmangazi", "Bursa", "Eczanenin üstü");
            db.Customers.Add(ahmet);
        }

        // A single save stores every entity added above together. Inventory seeding runs only
        // after the menu rows are stored.
        await db.SaveChangesAsync(ct);

        // Depo / stok demo verisi
        await DemoInventorySeed.SeedAsync(db, now, ct);
    }

    /// <summary>Demo login PINs</summary>
    public static class DemoPins
    {
        /// <summary>
        /// These values are repeated as literals in the User constructors in SeedDemoAsync, so any
        /// change must be made in both places.
        /// </summary>
        public const string Admin = "1111";
        public const string Cashier = "2222";
        public const string Waiter = "3333";
    }
}
