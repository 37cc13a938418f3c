using Galvotec.Pos.Contracts;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Menu;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// IPosApi'nin sunucusuz demo uygulaması: menü, personel, masa ve müşteri verisi bellekte tohumlanır.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    /// <summary>
    /// Taxes and modifier groups are created first because categories and products take their Ids.
    /// Products must come after their category, since they copy its Id and station.
    /// </summary>
    private void SeedMenu()
    {
        TaxRateDto tax10 = AddTax(baa.gaz.asY(), 10m);
        TaxRateDto tax20 = AddTax(baa.gaz.aut(), 20m);
        AddTax(baa.gaz.auU(), 1m);

        // Here min and max are both 1. The sizes and extras groups pass 0 and 0, and the addons
        // group passes 0 and 1.
        ModifierGroupDto tops = AddModifierGroup(baa.gaz.auu(), 1, 1, (baa.gaz.agL(), ModifierKind.Option, 0m), (baa.gaz.auV(), ModifierKind.Option, 0m), (baa.gaz.agl(), ModifierKind.Option, 0m));
        ModifierGroupDto sizes = AddModifierGroup(baa.gaz.auv(), 0, 0, (baa.gaz.aRI(), ModifierKind.Extra, 20m), (baa.gaz.auW(), ModifierKind.Extra, 5m), (baa.gaz.agk(), ModifierKind.Extra, 0m));
        ModifierGroupDto extras = AddModifierGroup(baa.gaz.auw(), 0, 0, (baa.gaz.aRi(), ModifierKind.Remove, 0m), (baa.gaz.ahW(), ModifierKind.Remove, 0m), (baa.gaz.auX(), ModifierKind.Remove, 0m));
        ModifierGroupDto preps = AddModifierGroup(baa.gaz.aux(), 1, 1, (baa.gaz.wN(), ModifierKind.Option, 0m), (baa.gaz.auY(), ModifierKind.Option, 0m), (baa.gaz.auV(), ModifierKind.Option, 0m), (baa.gaz.auy(), ModifierKind.Option, 0m));
        ModifierGroupDto addons = AddModifierGroup(baa.gaz.ahp(), 0, 1, (baa.gaz.auZ(), ModifierKind.Extra, 10m), (baa.gaz.auz(), ModifierKind.Extra, 15m));
        CategoryDto chai = AddCategory(baa.gaz.aTH(), baa.gaz.aVA(), baa.gaz.aFS());
        CategoryDto soup = AddCategory(baa.gaz.aTj(), baa.gaz.aVa(), baa.gaz.aFS());
        CategoryDto meze = AddCategory(baa.gaz.aTL(), baa.gaz.aVB(), baa.gaz.aFS());
        CategoryDto hot = AddCategory(baa.gaz.aTK(), baa.gaz.aVb(), baa.gaz.aQB());
        CategoryDto coldM = AddCategory(baa.gaz.aQC(), baa.gaz.aVC(), baa.gaz.aVc());
        CategoryDto bakery = AddCategory(baa.gaz.aQb(), baa.gaz.aVD(), baa.gaz.aVd());
        CategoryDto extrasCat = AddCategory(baa.gaz.aTh(), baa.gaz.aVE(), baa.gaz.aFs());
        CategoryDto drinks = AddCategory(baa.gaz.aTI(), baa.gaz.aVe(), baa.gaz.aFs());
        CategoryDto scales = AddCategory(baa.gaz.xJ(), baa.gaz.aVF(), null);

        // Without portions, groups, barcode or short code, the product gets empty lists and null
        // codes.
        AddProduct(chai, baa.gaz.aqJ(), 85m, tax10, shortCode: baa.gaz.aVf());
        AddProduct(chai, baa.gaz.aVG(), 85m, tax10);
        AddProduct(chai, baa.gaz.aVg(), 120m, tax10);
        AddProduct(chai, baa.gaz.aVH(), 85m, tax10);
        AddProduct(soup, baa.gaz.aRH(), 320m, tax10, new[] { (baa.gaz.aVh(), 320m), (baa.gaz.aRh(), 450m) }, new[] { sizes, extras }, shortCode: baa.gaz.aVI());
        AddProduct(soup, baa.gaz.asb(), 320m, tax10, new[] { (baa.gaz.aVh(), 320m), (baa.gaz.aRh(), 450m) }, new[] { extras });
        AddProduct(soup, baa.gaz.arF(), 290m, tax10, groups: new[] { tops, extras }, shortCode: baa.gaz.aVi());
        AddProduct(soup, baa.gaz.aql(), 260m, tax10, groups: new[] { extras });
        AddProduct(soup, baa.gaz.aqm(), 520m, tax10, groups: new[] { tops });
        AddProduct(soup, baa.gaz.aVJ(), 640m, tax10, groups: new[] { tops });
        AddProduct(meze, baa.gaz.aqo(), 290m, tax10, new[] { (baa.gaz.aVj(), 180m), (baa.gaz.aVK(), 290m) });
        AddProduct(meze, baa.gaz.aVk(), 220m, tax10, new[] { (baa.gaz.aVj(), 140m), (baa.gaz.aVK(), 220m) });
        AddProduct(meze, baa.gaz.aRx(), 170m, tax10, groups: new[] { sizes, extras });
        AddProduct(meze, baa.gaz.aVL(), 230m, tax10, groups: new[] { sizes, extras });
        AddProduct(meze, baa.gaz.aqL(), 360m, tax10);
        AddProduct(hot, baa.gaz.aqK(), 210m, tax10);
        AddProduct(hot, baa.gaz.asC(), 190m, tax10, groups: new[] { sizes });
        AddProduct(hot, baa.gaz.aVl(), 240m, tax10);
        AddProduct(hot, baa.gaz.alY(), 90m, tax10, groups: new[] { extras }, shortCode: baa.gaz.aVM());
        AddProduct(coldM, baa.gaz.aqN(), 110m, tax10);
        AddProduct(coldM, baa.gaz.aVm(), 120m, tax10);
        AddProduct(coldM, baa.gaz.aVN(), 140m, tax10);
        AddProduct(bakery, baa.gaz.aMf(), 160m, tax10);
        AddProduct(bakery, baa.gaz.aVn(), 180m, tax10, new[] { (baa.gaz.aVO(), 180m), (baa.gaz.aVo(), 260m) });
        AddProduct(bakery, baa.gaz.aqP(), 110m, tax10);
        AddProduct(bakery, baa.gaz.aVP(), 110m, tax10);
        AddProduct(extrasCat, baa.gaz.ahS(), 20m, tax10, shortCode: baa.gaz.aVp());
        AddProduct(extrasCat, baa.gaz.aVQ(), 70m, tax10, groups: new[] { preps });
        AddProduct(extrasCat, baa.gaz.ahP(), 95m, tax10, new[] { (baa.gaz.aVq(), 95m), (baa.gaz.aML(), 115m) }, new[] { addons });
        AddProduct(extrasCat, baa.gaz.aVR(), 60m, tax10);
        AddProduct(drinks, baa.gaz.alU(), 35m, tax10, barcode: baa.gaz.aSo(), shortCode: baa.gaz.aVr());
        AddProduct(drinks, baa.gaz.aMe(), 60m, tax20, barcode: baa.gaz.aSq());
        AddProduct(drinks, baa.gaz.aMF(), 15m, tax10, barcode: baa.gaz.aSS());
        AddProduct(drinks, baa.gaz.aME(), 40m, tax10);
        AddProduct(drinks, baa.gaz.aVS(), 55m, tax20, barcode: baa.gaz.aVs());
        AddProduct(drinks, baa.gaz.aqn(), 30m, tax20, barcode: baa.gaz.aVT());
        // This category is created between product calls, so its sort order depends on how many
        // categories exist at this point, not on where its products sit.
        CategoryDto hookah = AddCategory(baa.gaz.aVt(), baa.gaz.aVU(), null);
        AddScaleProduct(hookah, baa.gaz.aVu(), 1200m, tax10, baa.gaz.aVV());
        AddScaleProduct(hookah, baa.gaz.aVv(), 600m, tax10, baa.gaz.aVW());
        AddScaleProduct(hookah, baa.gaz.aVw(), 900m, tax10, baa.gaz.aVX());
        AddScaleProduct(hookah, baa.gaz.aVx(), 500m, tax10, baa.gaz.aVY());
        // This is the only product seeded with a zero price, and the only one with reorderRequired
        // set to true.
        AddProduct(scales, baa.gaz.aVy(), decimal.Zero, tax10, reorderRequired: true);
        AddProduct(scales, baa.gaz.aVZ(), 25m, tax10);
    }

    private TaxRateDto AddTax(string name, decimal rate)
    {
        TaxRateDto t = new(Guid.NewGuid(), name, rate, true);
        _taxRates[t.Id] = t;
        return t;
    }

    private ModifierGroupDto AddModifierGroup(string name, int min, int max, params (string Name, ModifierKind Kind, decimal Delta)[] mods)
    {
        // The group's sort order is the number of groups already stored. Each modifier gets its
        // position in `mods` as its sort order, so reordering the arguments reorders the options.
        ModifierGroupDto g = new(Guid.NewGuid(), name, min, max, _modifierGroups.Count, true,
            mods.Select((m, i) => new ModifierDto(Guid.NewGuid(), m.Name, m.Kind, m.Delta, i, true)).ToList());
        _modifierGroups[g.Id] = g;
        return g;
    }

    private CategoryDto AddCategory(string name, string color, string? station)
    {
        // The sort order is the number of categories already stored. The nine categories above get
        // 0 to 8, and hookah, added later, gets 9.
        CategoryDto c = new(Guid.NewGuid(), name, _categories.Count, color, station, true);
        _categories[c.Id] = c;
        return c;
    }

    private ProductDto AddProduct(CategoryDto cat, string name, decimal price, TaxRateDto tax,
        (string Name, decimal Delta)[]? portions = null, ModifierGroupDto[]? groups = null, string? barcode = null, string? shortCode = null,
        bool reorderRequired = false)
    {
        // The tax rate and kitchen station are copied from the tax and category at the time of the
        // call. Later changes to those entries do not reach the product. A category with a null
        // station gives its products a null station.
        ProductDto p = new(Guid.NewGuid(), cat.Id, name, null, price, tax.Id, tax.RatePercent, barcode, shortCode, cat.KitchenStation, reorderRequired, _products.Count, true,
            (portions ?? Array.Empty<(string, decimal)>()).Select((x, i) => new PortionDto(Guid.NewGuid(), x.Name, x.Delta, i)).ToList(),
            (groups ?? Array.Empty<ModifierGroupDto>()).Select(g => g.Id).ToList());
        _products[p.Id] = p;
        return p;
    }

    private ProductDto AddScaleProduct(CategoryDto cat, string name, decimal price, TaxRateDto tax, string scalePlu)
    {
        // AddProduct has already stored the plain product. The `with` makes a new record under the
        // same Id, so storing it again replaces the entry. Without that second store the sale unit
        // and scale PLU would not be saved.
        ProductDto p = AddProduct(cat, name, price, tax) with { SaleUnit = ProductSaleUnit.Kilogram, ScalePlu = scalePlu };
        _products[p.Id] = p;
        return p;
    }

    private void SeedStaffAndFloor()
    {
        // This int constant and the long credit constants are widened implicitly to the decimal
        // members and parameters they are passed to.
        const int KasiyerLimit = 10;
        const long VipKredi = 2500;
        const long StandartKredi = 1000;
        const long SinirsizKredi = 10000;

        // Admin gets every value of Permission, so any permission added to the enum is included
        // automatically.
        HashSet<Permission> adminPermissions = Enum.GetValues<Permission>().ToHashSet();
        // All three roles receive their own copy of this set through ToHashSet, so changing one
        // role's set does not affect the others.
        Permission[] restrictedPermissions =
        {
            Permission.OpenShift,
            Permission.ApplyDiscount,
            Permission.OrderVoid,
            Permission.ManageMenu,
            Permission.BranchManage,
            Permission.OrderVoid, // handling deliveries: an accepted delivery is cancelled with OrderVoid approval
        };
        RoleRow admin = new()
        {
            Id = Guid.NewGuid(),
            Name = baa.gaz.aPq(),
            IsActive = true,
            Permissions = adminPermissions,
            RestrictedPermissions = restrictedPermissions.ToHashSet(),
        };
        RoleRow cashier = new()
        {
            Id = Guid.NewGuid(),
            Name = baa.gaz.agJ(),
            IsActive = true,
            DailyCompLimit = KasiyerLimit,
            Permissions = new HashSet<Permission>
            {
                Permission.OrderCreate,
                Permission.TakePayment,
                Permission.OrderTransfer,
                Permission.TakePayment,
                Permission.ViewReports,
                Permission.BranchManage,
                Permission.ManageCustomers,
                Permission.CloseShift,
                Permission.TakePayment,
                Permission.ManageFloor,
            },
            RestrictedPermissions = restrictedPermissions.ToHashSet(),
        };
        RoleRow waiter = new()
        {
            Id = Guid.NewGuid(),
            Name = baa.gaz.aGP(),
            IsActive = true,
            DailyCompLimit = 0m,
            MaxDiscountPercent = 0m,
            Permissions = new HashSet<Permission>
            {
                Permission.OrderCreate,
                Permission.TakePayment,
                Permission.KitchenDisplay,
            },
            RestrictedPermissions = restrictedPermissions.ToHashSet(),
        };
        // Roles are stored before employees are added, because each employee holds a role Id.
        foreach (RoleRow r in new[] { admin, cashier, waiter }) _roles[r.Id] = r;

        // Each role Id is taken from the role objects created above, so employees must be added
        // after those objects exist.
        AddEmployee(baa.gaz.aPq(), baa.gaz.aVz(), admin.Id);
        AddEmployee(baa.gaz.aqs(), baa.gaz.avA(), cashier.Id);
        AddEmployee(baa.gaz.aqu(), baa.gaz.ava(), waiter.Id);
        AddEmployee(baa.gaz.avB(), baa.gaz.avb(), waiter.Id);

        AreaDto salon = AddArea(baa.gaz.avC(), 0);
        AreaDto garden = AddArea(baa.gaz.avc(), 1);
        AreaDto paket = AddArea(baa.gaz.avD(), 2);
        // Every fourth salon table (4, 8, 12 and 16) gets 6 seats, and the other twelve get 4. The
        // table number i is used both as the name suffix and as the sort order.
        for (int i = 1; i <= 16; i++) AddTable(salon.Id, $"{baa.gaz.avd()}{i}", i, i % 4 == 0 ? 6 : 4);
        for (int i = 1; i <= 8; i++) AddTable(garden.Id, $"{baa.gaz.avE()}{i}", i, 4);
        for (int i = 1; i <= 6; i++) AddTable(paket.Id, $"{baa.gaz.ave()}{i}", i, 2);

        AddCustomer(baa.gaz.aPJ(), baa.gaz.avF(), baa.gaz.avf(), baa.gaz.avG(), true, VipKredi);
        // Passing a null credit limit leaves this customer without a limit value.
        AddCustomer(baa.gaz.avg(), baa.gaz.avH(), baa.gaz.avh(), baa.gaz.avI(), false, null);
        AddCustomer(baa.gaz.avi(), baa.gaz.aPg(), baa.gaz.avf(), baa.gaz.avJ(), true, StandartKredi);
        AddCustomer(baa.gaz.avj(), baa.gaz.avK(), baa.gaz.avh(), baa.gaz.avk(), true, SinirsizKredi);

        // First throws if no customer name starts with this prefix. So this must run after the
        // AddCustomer calls above.
        CustomerDto debtor = _customers.Values.First(c => c.Name.StartsWith(baa.gaz.BKS(), StringComparison.Ordinal));
        // CustomerDto is replaced with a `with` copy under the same key. This gives exactly one
        // customer an open balance of 3450, while the others keep the 0 set in AddCustomer.
        _customers[debtor.Id] = debtor with { AccountBalance = 3450m };
    }

    private void AddEmployee(string name, string pin, Guid roleId)
    {
        DemoUser e = new()
        {
            Id = Guid.NewGuid(),
            Name = name,
            Pin = pin,
            RoleId = roleId,
        };
        _users[e.Id] = e;
    }

    private AreaDto AddArea(string name, int sort)
    {
        // Areas start with an empty table array. Tables are stored separately and link back
        // through the area Id.
        AreaDto area = new(Guid.NewGuid(), name, sort, null, true, Array.Empty<TableDto>(), null);
        _demoAreas[area.Id] = area;
        return area;
    }

    private void AddTable(Guid areaId, string name, int sort, int seats)
    {
        DemoTable t = new()
        {
            Id = Guid.NewGuid(),
            AreaId = areaId,
            Name = name,
            SortOrder = sort,
            Capacity = seats,
        };
        _tables[t.Id] = t;
    }

    private void AddCustomer(string name, string phone, string city, string street, bool sectorial, decimal? creditLimit)
    {
        // Every customer starts with a zero balance and exactly one address, with the remaining
        // address fields left null.
        CustomerDto c = new(Guid.NewGuid(), name, phone, null, null, sectorial, 0m, creditLimit, true,
            new List<CustomerAddressDto> { new CustomerAddressDto(Guid.NewGuid(), city, street, null, null, null) });
        _customers[c.Id] = c;
    }
}
