/*
 * Seeds the demo API's in-memory stores with a complete sample setup: warehouses, suppliers, stock
 * items, a backdated opening-balance document, supplier deliveries, recipes and modifier stock
 * effects. When asked, it then runs every existing order against stock, and it finishes by setting
 * a branch profile and one menu package import record. The steps run in dependency order.
 * Warehouses are created before stock items are assigned to them. Stock items are created before
 * the documents, receipts, recipes and modifier effects that refer to their ids. Everything lands
 * in shared partial-class state such as _stockDocuments, _modifierStockEffects,
 * _menuPackageImports and _branchProfile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi
{
    // ------------------------------------------------------------------
    // Auto-populate (used when demo mode is active)
    // ------------------------------------------------------------------

    private void AutoPopulate(bool simulate)
    {
        // These constants are only used as the fourth positional argument of AddStock, and several
        // items share one constant. For example, SpearCount (5) goes to tuna, mozzarella, pantryA,
        // pantryC and pantryD, so editing one constant changes every item that passes it.
        const int SpearCount = 5;
        const int FriedChickenCount = 3;
        const int HamburgerCount = 4;
        const int MargheritaCount = 2;
        const int StellaCount = 1;
        const decimal TeaMilliLitres = 60m;
        const decimal BakedPotatoesGrams = 10m;
        const decimal FriesGrams = 8m;
        const decimal RedBullMilliLitres = 25m;
        const decimal CokeMilliLitres = 50m;
        const int RypeHouseCount = 48;
        const int FlatbreadCount = 24;
        // An integer literal converts implicitly to decimal here, so 500 behaves the same as 500m.
        const decimal CajunPowderGrams = 500;

        // 0) Warehouses (required to book supplier deliveries into).
        var mainWarehouse = AddWarehouse(DemoData.MainWarehouse, WarehouseKind.Main, null, true);
        // Kitchen and bar get explicit sortOrder values 1 and 2 and pass their own name and false.
        // The main warehouse passes null and true and uses the default sortOrder.
        var kitchen = AddWarehouse(DemoData.Kitchen, WarehouseKind.Kitchen, DemoData.Kitchen, false, sortOrder: 1);
        var bar = AddWarehouse(DemoData.Bar, WarehouseKind.Bar, DemoData.Bar, false, sortOrder: 2);

        // 0b) Suppliers.
        var firstSupplier = AddSupplier(DemoData.Supplier1Name, DemoData.Supplier1Phone, DemoData.Supplier1Email, DemoData.Supplier1Contact);
        // The second supplier passes null for the phone argument, and the third supplier passes
        // null for the contact argument.
        var secondSupplier = AddSupplier(DemoData.Supplier2Name, null, DemoData.Supplier2Email, DemoData.Supplier2Contact);
        var thirdSupplier = AddSupplier(DemoData.Supplier3Name, DemoData.Supplier3Phone, DemoData.Supplier3Email, null);

        // 1) Stock items.
        var tuna = AddStock(
            DemoData.Tuna, DemoData.Fish, StockUnit.Kilogram, SpearCount, 520m,
            kitchen, isProducible: true, DemoData.FishPrepByKitchen,
            batchNote: null, kind: StockItemKind.RawMaterial);
        // Fish and flatbread-prep items go to the kitchen warehouse and are flagged producible.
        // Their line totals in the opening document come from the unit cost given here.
        var salmon = AddStock(
            DemoData.Salmon, DemoData.Fish, StockUnit.Kilogram, FriedChickenCount, 610m,
            kitchen, isProducible: true, DemoData.FishPrepByKitchenGrilled,
            batchNote: null, kind: StockItemKind.RawMaterial);
        var codfish = AddStock(
            DemoData.Codfish, DemoData.Fish, StockUnit.Kilogram, HamburgerCount, 210m,
            kitchen, isProducible: true, DemoData.FishPrepByKitchenSpicy,
            batchNote: null, kind: StockItemKind.RawMaterial);
        // Recipe07 later reads flatbreadDough.Variants[0], which throws if this item has no
        // variants. This call is the only one for the item, and it supplies a single conversion
        // with factor 0.02.
        var flatbreadDough = AddStock(
            DemoData.FlatbreadDough, DemoData.FlatbreadPrep, StockUnit.Kilogram, MargheritaCount, 380m,
            kitchen, isProducible: true, DemoData.FlatbreadDoughNote,
            batchNote: null, kind: StockItemKind.RawMaterial,
            conversions: new (string, decimal)[] { (DemoData.FlatbreadDoughBall, 0.02m) });
        var tomatoSauce = AddStock(
            DemoData.TomatoSauce, DemoData.FlatbreadPrep, StockUnit.Kilogram, StellaCount, 450m,
            kitchen, isProducible: true, DemoData.TomatoSauceNote,
            batchNote: null, kind: StockItemKind.RawMaterial);
        var mozzarella = AddStock(
            DemoData.Mozzarella, DemoData.FlatbreadPrep, StockUnit.Liter, SpearCount, 38m,
            kitchen, isProducible: true, DemoData.MozzarellaNote,
            batchNote: null, kind: StockItemKind.RawMaterial);
        var spinach = AddStock(
            DemoData.Spinach, DemoData.FlatbreadPrep, StockUnit.Kilogram, FriedChickenCount, 70m,
            kitchen, isProducible: true, DemoData.SpinachNote,
            batchNote: null, kind: StockItemKind.RawMaterial);
        // Tea is the only flatbread-prep item with isProducible false. It is stocked in pieces and
        // has one conversion with factor 30.
        var tea = AddStock(
            DemoData.Tea, DemoData.FlatbreadPrep, StockUnit.Piece, TeaMilliLitres, 4.2m,
            kitchen, isProducible: false, DemoData.TeaNote,
            batchNote: null, kind: StockItemKind.RawMaterial,
            conversions: new (string, decimal)[] { (DemoData.Cup, 30m) });
        var bakedPotatoes = AddStock(
            DemoData.BakedPotatoes, DemoData.Potato, StockUnit.Kilogram, BakedPotatoesGrams, 18m,
            kitchen, isProducible: false, DemoData.BakedPotatoesNote,
            batchNote: null, kind: StockItemKind.RawMaterial);
        var fries = AddStock(
            DemoData.Fries, DemoData.Potato, StockUnit.Kilogram, FriesGrams, 35m,
            kitchen, isProducible: false, DemoData.FriesNote,
            batchNote: null, kind: StockItemKind.RawMaterial);
        var sideVegetables = AddStock(
            DemoData.SideVegetables, DemoData.Potato, StockUnit.Kilogram, FriedChickenCount, 60m,
            kitchen, isProducible: false, DemoData.SideVegetablesNote,
            batchNote: null, kind: StockItemKind.RawMaterial);
        var sidePieces = AddStock(
            DemoData.SidePieces, DemoData.Potato, StockUnit.Piece, BakedPotatoesGrams, 12m,
            kitchen, isProducible: false, DemoData.SidePiecesNote,
            batchNote: null, kind: StockItemKind.RawMaterial);
        // Pantry items are placed in the main warehouse, except pantryPieces, which goes to the
        // kitchen, and barBulk, which goes to the bar.
        var pantryA = AddStock(
            DemoData.PantryA, DemoData.Pantry, StockUnit.Kilogram, SpearCount, 65m,
            mainWarehouse, isProducible: false, DemoData.PantryANote,
            batchNote: null, kind: StockItemKind.RawMaterial);
        var pantryB = AddStock(
            DemoData.PantryB, DemoData.Pantry, StockUnit.Kilogram, RedBullMilliLitres, 22m,
            mainWarehouse, isProducible: false, DemoData.PantryBNote,
            batchNote: null, kind: StockItemKind.RawMaterial,
            conversions: new (string, decimal)[] { (DemoData.Portion, 25m) });
        var pantryC = AddStock(
            DemoData.PantryC, DemoData.Pantry, StockUnit.Kilogram, SpearCount, 58m,
            mainWarehouse, isProducible: false, DemoData.PantryCNote,
            batchNote: null, kind: StockItemKind.RawMaterial);
        var pantryD = AddStock(
            DemoData.PantryD, DemoData.Pantry, StockUnit.Kilogram, SpearCount, 40m,
            mainWarehouse, isProducible: false, DemoData.PantryDNote,
            batchNote: null, kind: StockItemKind.RawMaterial);
        var pantryPieces = AddStock(
            DemoData.PantryPieces, DemoData.Pantry, StockUnit.Piece, CokeMilliLitres, 3.5m,
            kitchen, isProducible: false, DemoData.PantryPiecesNote,
            batchNote: null, kind: StockItemKind.RawMaterial,
            conversions: new (string, decimal)[] { (DemoData.Pack, 10m) });
        var barBulk = AddStock(
            DemoData.BarBulk, DemoData.Pantry, StockUnit.Kilogram, StellaCount, 320m,
            bar, isProducible: false, DemoData.BarBulkNote,
            batchNote: null, kind: StockItemKind.RawMaterial);
        var pantryLiquid = AddStock(
            DemoData.PantryLiquid, DemoData.Pantry, StockUnit.Liter, BakedPotatoesGrams, 85m,
            mainWarehouse, isProducible: false, DemoData.PantryLiquidNote,
            batchNote: null, kind: StockItemKind.RawMaterial,
            conversions: new (string, decimal)[] { (DemoData.Canister, 18m) });
        // crateItemA is the only Resale item flagged producible. Only crate items A to C carry a
        // batch note.
        var crateItemA = AddStock(
            DemoData.CrateItemA, DemoData.Other, StockUnit.Piece, RypeHouseCount, 9m,
            bar, isProducible: true, DemoData.CrateItemANote,
            batchNote: DemoData.CrateItemABatchNote,
            kind: StockItemKind.Resale,
            conversions: new (string, decimal)[] { (DemoData.Crate, 24m) });
        var crateItemB = AddStock(
            DemoData.CrateItemB, DemoData.Other, StockUnit.Piece, RypeHouseCount, 22m,
            bar, isProducible: false, DemoData.CrateItemBNote,
            batchNote: DemoData.CrateItemBBatchNote,
            kind: StockItemKind.Resale,
            conversions: new (string, decimal)[] { (DemoData.Crate, 24m) });
        var crateItemC = AddStock(
            DemoData.CrateItemC, DemoData.Other, StockUnit.Piece, RypeHouseCount, 4m,
            bar, isProducible: false, DemoData.CrateItemCNote,
            batchNote: DemoData.CrateItemCBatchNote,
            kind: StockItemKind.Resale,
            conversions: new (string, decimal)[] { (DemoData.SmallCrate, 12m) });
        var crateItemD = AddStock(
            DemoData.CrateItemD, DemoData.Other, StockUnit.Piece, FlatbreadCount, 14m,
            bar, isProducible: false, DemoData.CrateItemDNote,
            batchNote: null,
            kind: StockItemKind.Resale,
            conversions: new (string, decimal)[] { (DemoData.SmallCrate, 12m) });
        // The packaging item costs 0.15 per piece, so its opening quantity of 4000 gives a line
        // total of 600.
        var packagingPieces = AddStock(
            DemoData.PackagingPieces, DemoData.Packaging, StockUnit.Piece, CajunPowderGrams, 0.15m,
            mainWarehouse, isProducible: false, DemoData.PackagingPiecesNote,
            batchNote: null, kind: StockItemKind.Resale,
            conversions: new (string, decimal)[] { (DemoData.Carton, 2000m) });
        var preparedItem = AddStock(
            DemoData.PreparedItem, DemoData.Prepared, StockUnit.Kilogram, StellaCount, 140m,
            kitchen, isProducible: false, DemoData.PreparedItemNote,
            batchNote: null, kind: StockItemKind.RawMaterial);

        // 1a) Opening balance document with one line and one movement per stock item.
        var doc = new DemoStockDocument
        {
            DocumentType = StockDocumentType.Opening,
            Number = NextDocumentNumber(StockDocumentType.Opening),
            DocumentDate = _today.AddDays(-7),
            CreatedByName = DemoData.DemoUser,
            WarehouseId = mainWarehouse.Id,
            Note = DemoData.OpeningBalanceNote,
            PostedAtUtc = DateTimeOffset.Now.AddDays(-7),
        };
        // Each pair gives an opening quantity for one stock item, costed at that item's UnitCost.
        // For example, tuna is 6.4 × 520 = 3328 and crateItemA is 72 × 9 = 648. All 24 items
        // created above appear once, in creation order.
        var openingBatchRecords = new (DemoStockItem stock, decimal qty)[]
        {
            (tuna, 6.4m), (salmon, 7m), (codfish, 9m),
            (flatbreadDough, 4.5m), (tomatoSauce, 3m), (mozzarella, 18m),
            (spinach, 8m), (tea, 120m), (bakedPotatoes, 22m), (fries, 16m),
            (sideVegetables, 5m), (pantryA, 14m), (pantryB, 50m), (pantryC, 12m),
            (pantryD, 15m), (pantryPieces, 140m), (barBulk, 3m), (pantryLiquid, 36m),
            (crateItemA, 72m), (crateItemB, 96m), (crateItemC, 96m), (crateItemD, 36m),
            (packagingPieces, 4000m), (preparedItem, 2.5m),
        };
        foreach (var (stock, qty) in openingBatchRecords)
        {
            // An item without its own warehouse falls back to the main warehouse. This fallback is
            // the document's WarehouseId, so every movement gets a warehouse.
            var whId = stock.WarehouseId ?? mainWarehouse.Id;
            // LineNumber is read from Count before the line is added, so lines are numbered 1, 2,
            // 3 in loop order. For an opening balance, SuggestedQuantity and AverageCost simply
            // mirror the booked quantity and unit cost.
            doc.Lines.Add(new DemoStockDocumentLine
            {
                LineNumber = doc.Lines.Count + 1,
                StockItemId = stock.Id,
                Quantity = qty,
                Unit = StockUnits.Label(stock.Unit),
                SuggestedQuantity = qty,
                UnitCost = stock.UnitCost,
                LineTotal = Money.Round(qty * stock.UnitCost),
                AverageCost = stock.UnitCost,
            });

            // The movement is linked to the document, and the remaining optional arguments are
            // null or false.
            var movement = AddMovement(StockMovementType.Opening, stock, whId, qty,
                stock.UnitCost, doc, null, false, null, null, null);
            // Whatever time AddMovement records is replaced with the document's backdated posting
            // time and date. This keeps every opening movement seven days in the past, together
            // with its document, rather than at seeding time.
            movement.OccurredAtUtc = doc.PostedAtUtc;
            movement.DocumentDate = doc.DocumentDate;
        }
        // The document is stored only after all lines and movements exist, keyed by its own Id.
        _stockDocuments[doc.Id] = doc;

        // 2) Supplier deliveries.
        AddSupplierReceipt(firstSupplier, DemoData.Supplier1InvoiceNumber, 3, new (DemoStockItem, decimal, decimal, decimal, int?, string?)[]
        {
            (tuna, 8m, 540m, 1m, 4, DemoData.Supplier1Lot1),
            (flatbreadDough, 3m, 395m, 1m, 3, DemoData.Supplier1Lot2),
            (codfish, 6m, 215m, 1m, 5, DemoData.Supplier1Lot3),
        });
        // This receipt passes null for both optional tuple fields on every line, so none of its
        // lines has a lot string.
        AddSupplierReceipt(secondSupplier, DemoData.Supplier2InvoiceNumber, 1, new (DemoStockItem, decimal, decimal, decimal, int?, string?)[]
        {
            (fries, 12m, 34m, 1m, null, null),
            (bakedPotatoes, 15m, 17m, 1m, null, null),
            (sideVegetables, 4m, 62m, 1m, null, null),
        });
        // Only crateItemA gets a lot here. Both lines use 20 for the fourth tuple value, where the
        // other receipts use 1.
        AddSupplierReceipt(thirdSupplier, DemoData.Supplier3InvoiceNumber, 2, new (DemoStockItem, decimal, decimal, decimal, int?, string?)[]
        {
            (crateItemA, 48m, 9.5m, 20m, 2, DemoData.Supplier3Lot1),
            (crateItemB, 48m, 23m, 20m, null, null),
        });

        // 3) Recipes.
        AddRecipe(DemoData.Recipe01,
        [
            QtyLine(pantryA, 60m, StockUnit.Gram, 0m),
            QtyLine(bakedPotatoes, 20m, StockUnit.Gram, 10m),
            QtyLine(tomatoSauce, 10m, StockUnit.Gram, 0m),
            QtyLine(pantryLiquid, 10m, StockUnit.Milliliter, 0m),
        ]);
        // Recipe02 and Recipe03 are the same except for the extra sideVegetables line here.
        AddRecipe(DemoData.Recipe02,
        [
            QtyLine(tuna, 180m, StockUnit.Gram, 5m),
            QtyLine(pantryPieces, 1m, null, 0m),
            QtyLine(fries, 40m, StockUnit.Gram, 10m),
            QtyLine(bakedPotatoes, 30m, StockUnit.Gram, 10m),
            QtyLine(sideVegetables, 20m, StockUnit.Gram, 10m),
        ]);
        AddRecipe(DemoData.Recipe03,
        [
            QtyLine(tuna, 180m, StockUnit.Gram, 5m),
            QtyLine(pantryPieces, 1m, null, 0m),
            QtyLine(fries, 40m, StockUnit.Gram, 10m),
            QtyLine(bakedPotatoes, 30m, StockUnit.Gram, 10m),
        ]);
        AddRecipe(DemoData.Recipe04,
        [
            QtyLine(codfish, 200m, StockUnit.Gram, 8m),
            QtyLine(pantryPieces, 1m, null, 0m),
            QtyLine(fries, 40m, StockUnit.Gram, 10m),
            QtyLine(pantryLiquid, 10m, StockUnit.Milliliter, 0m),
        ]);
        // The tea line passes no unit, so its quantity of 0.25 is given without an explicit unit.
        AddRecipe(DemoData.Recipe05,
        [
            QtyLine(tuna, 200m, StockUnit.Gram, 5m),
            QtyLine(bakedPotatoes, 20m, StockUnit.Gram, 10m),
            QtyLine(tea, 0.25m, null, 0m),
        ]);
        AddRecipe(DemoData.Recipe06,
        [
            QtyLine(tuna, 60m, StockUnit.Gram, 0m),
            QtyLine(pantryB, 120m, StockUnit.Gram, 0m),
            QtyLine(fries, 30m, StockUnit.Gram, 10m),
            QtyLine(bakedPotatoes, 20m, StockUnit.Gram, 10m),
            QtyLine(sidePieces, 0.1m, null, 0m),
        ]);
        // The dough line names the item's first variant id, so its quantity of 5 refers to that
        // variant rather than to the base unit.
        AddRecipe(DemoData.Recipe07,
        [
            QtyLine(pantryB, 200m, StockUnit.Gram, 0m),
            QtyLine(flatbreadDough, 5m, null, 0m, flatbreadDough.Variants[0].Id),
            QtyLine(tomatoSauce, 10m, StockUnit.Gram, 0m),
        ]);
        AddRecipe(DemoData.Recipe08,
        [
            QtyLine(pantryB, 200m, StockUnit.Gram, 0m),
            QtyLine(tuna, 100m, StockUnit.Gram, 0m),
            QtyLine(bakedPotatoes, 30m, StockUnit.Gram, 10m),
        ]);
        AddRecipe(DemoData.Recipe09,
        [
            QtyLine(fries, 150m, StockUnit.Gram, 10m),
            QtyLine(sideVegetables, 50m, StockUnit.Gram, 10m),
            QtyLine(bakedPotatoes, 50m, StockUnit.Gram, 10m),
            QtyLine(sidePieces, 0.2m, null, 0m),
        ]);
        // Mozzarella is stocked in litres and consumed here in millilitres, 250 per line.
        AddRecipe(DemoData.Recipe10,
        [
            QtyLine(mozzarella, 250m, StockUnit.Milliliter, 0m),
            QtyLine(pantryC, 30m, StockUnit.Gram, 0m),
            QtyLine(pantryD, 40m, StockUnit.Gram, 0m),
        ]);
        // Recipes 11, 12, 13 and 15 each consist of a single one-unit line of a resale crate item,
        // with no unit and 0 as the last value.
        AddRecipe(DemoData.Recipe11,
        [
            QtyLine(crateItemA, 1m, null, 0m),
        ]);
        AddRecipe(DemoData.Recipe12,
        [
            QtyLine(crateItemB, 1m, null, 0m),
        ]);
        AddRecipe(DemoData.Recipe13,
        [
            QtyLine(crateItemC, 1m, null, 0m),
        ]);
        // This recipe draws on both the bar-warehouse bulk item and the main-warehouse pantryD.
        AddRecipe(DemoData.Recipe14,
        [
            QtyLine(barBulk, 3m, StockUnit.Gram, 0m),
            QtyLine(pantryD, 10m, StockUnit.Gram, 0m),
        ]);
        AddRecipe(DemoData.Recipe15,
        [
            QtyLine(crateItemD, 1m, null, 0m),
        ]);

        // 4) Stock effects of modifiers.
        if (FindModifierId(DemoData.ModifierExtraDough) is Guid extraDoughId)
        {
            // An effect is registered only when FindModifierId finds a modifier with that name. If
            // it does not, the step is skipped silently. The indexer assignment replaces any list
            // already stored for the id. This effect is a positive 30 g of dough.
            _modifierStockEffects[extraDoughId] = new List<ModifierStockEffectLineRequest>
            {
                new ModifierStockEffectLineRequest { StockItemId = flatbreadDough.Id, Quantity = 30m, Unit = StockUnit.Gram },
            };
        }
        if (FindModifierId(DemoData.ModifierLessBakedPotatoes) is Guid lessPotatoesId)
        {
            // The quantity here is negative, -20 g of baked potatoes, unlike the positive
            // extra-dough effect.
            _modifierStockEffects[lessPotatoesId] = new List<ModifierStockEffectLineRequest>
            {
                new ModifierStockEffectLineRequest { StockItemId = bakedPotatoes.Id, Quantity = -20m, Unit = StockUnit.Gram },
            };
        }
        // The modifier is looked up by DemoData.Fries, the same value used as the fries stock
        // item's name. Its effect is -30 g of fries.
        if (FindModifierId(DemoData.Fries) is Guid friesId)
        {
            _modifierStockEffects[friesId] = new List<ModifierStockEffectLineRequest>
            {
                new ModifierStockEffectLineRequest { StockItemId = fries.Id, Quantity = -30m, Unit = StockUnit.Gram },
            };
        }

        // Orders are replayed oldest first by PlacedAtUtc, so stock is drawn down in the order the
        // orders were placed.
        if (simulate)
        {
            // Consume the order lines of every existing order against stock.
            foreach (var order in _orders.Values.OrderBy(o => o.PlacedAtUtc))
            {
                // Lines with status Added or Voided are left out, so only the remaining lines draw
                // stock. The third argument passed is true.
                ConsumeOrderStock(order, order.Lines.Where(l => l.Status is not (LineStatus.Added or LineStatus.Voided)), true);
            }
        }

        // The branch profile uses relative dates: twelve days ago, yesterday's date and one day
        // ago. The 3L value matches the 3L in the package import added below. Guid.Parse throws
        // FormatException if ReplicaBranchId is not a valid GUID string.
        _branchProfile = new BranchProfileDto(
            DemoData.DemoBranchName,
            _settings.RestaurantName,
            DemoData.DemoBranchCode,
            DemoTenantId,
            Guid.Parse(DemoData.ReplicaBranchId),
            3L,
            null,
            DateTimeOffset.Now.AddDays(-12),
            _today.AddDays(-1),
            DateTimeOffset.Now.AddDays(-1),
            false);

        // One historical menu package import, so the package and branch sync screens
        // have something to render right after enabling demo mode.
        _menuPackageImports.Add(new MenuPackageImportDto(
            Guid.NewGuid(),
            Guid.NewGuid(),
            3L,
            DateTimeOffset.Now.AddDays(-12).AddHours(-2),
            DateTimeOffset.Now.AddDays(-12),
            DemoData.DemoUser,
            DemoData.DemoSourceBranchName,
            DemoData.DemoSeededPackageImport,
            DemoData.DemoSeedAdmin));
    }
}
