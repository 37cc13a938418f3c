/*
 * Extends an existing SQL Server schema for ingredient-based stock tracking and seeds starting
 * inventory rows. Up adds three columns to existing tables, then creates an InventoryMovements
 * ledger tied to InventoryItems and a requirement table linking modifier options to ingredients.
 * Next it inserts fixed-Id inventory items and one ingredient, then builds indexes. Order matters:
 * the seed SQL writes the Unit and IngredientGroupId columns, so those columns must already exist.
 * Down removes the new tables first and then the added columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL, so the default of 0 is what lets SQL Server add it to a
            // table that already has rows: every existing group gets 0.
            migrationBuilder.AddColumn<int>(
                name: "InventoryStockMode",
                table: "ModifierGroups",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Nullable with no default, so existing ingredients get NULL. No foreign key is
            // declared for it in this migration.
            migrationBuilder.AddColumn<int>(
                name: "IngredientGroupId",
                table: "Ingredients",
                type: "int",
                nullable: true);

            // Existing inventory rows receive "pcs". The seed SQL below sets "g" or "part"
            // explicitly, and values longer than 20 characters are rejected.
            migrationBuilder.AddColumn<string>(
                name: "Unit",
                table: "InventoryItems",
                type: "nvarchar(20)",
                maxLength: 20,
                nullable: false,
                defaultValue: "pcs");

            // Quantity and StockAfter use decimal(18,4): 14 digits before the point and 4 after,
            // so 12.5 is stored as 12.5000 and a fifth decimal place is rounded by the database.
            // RelatedOrderId is a plain int with no foreign key here, so the database does not
            // check it against any order.
            migrationBuilder.CreateTable(
                name: "InventoryMovements",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    InventoryItemId = table.Column<int>(type: "int", nullable: false),
                    MovementType = table.Column<int>(type: "int", nullable: false),
                    Direction = table.Column<int>(type: "int", nullable: false),
                    Quantity = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    StockAfter = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Reference = table.Column<string>(type: "nvarchar(120)", maxLength: 120, nullable: true),
                    RelatedOrderId = table.Column<int>(type: "int", nullable: true),
                    Remark = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    OccurredAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InventoryMovements", x => x.Id);
                    // Cascade means deleting an inventory item also deletes all of its movement
                    // rows in the same statement.
                    table.ForeignKey(
                        name: "FK_InventoryMovements_InventoryItems_InventoryItemId",
                        column: x => x.InventoryItemId,
                        principalTable: "InventoryItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ModifierOptionIngredientRequirement",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ModifierOptionId = table.Column<int>(type: "int", nullable: false),
                    IngredientId = table.Column<int>(type: "int", nullable: false),
                    Role = table.Column<int>(type: "int", nullable: false),
                    RequiredQuantity = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    AlternativeIngredientId = table.Column<int>(type: "int", nullable: true),
                    AlternativeRequiredQuantity = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    DisplayOrder = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // Id is an identity column starting at 1 and stepping by 1, so inserts should
                    // not supply it.
                    table.PrimaryKey("PK_ModifierOptionIngredientRequirement", x => x.Id);
                    // No onDelete is given, so EF Core emits NO ACTION. Deleting an ingredient
                    // that is still named as an alternative fails until those requirement rows
                    // change.
                    table.ForeignKey(
                        name: "FK_ModifierOptionIngredientRequirement_Ingredients_AlternativeIngredientId",
                        column: x => x.AlternativeIngredientId,
                        principalTable: "Ingredients",
                        principalColumn: "Id");
                    // IngredientId and ModifierOptionId both cascade. Removing either the
                    // ingredient or the option removes its requirement rows. Only the alternative
                    // reference is left out of cascading.
                    table.ForeignKey(
                        name: "FK_ModifierOptionIngredientRequirement_Ingredients_IngredientId",
                        column: x => x.IngredientId,
                        principalTable: "Ingredients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ModifierOptionIngredientRequirement_ModifierOptions_ModifierOptionId",
                        column: x => x.ModifierOptionId,
                        principalTable: "ModifierOptions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // IDENTITY_INSERT must be ON to write explicit Ids into identity columns. SQL Server
            // allows it on only one table per session at a time, so InventoryItems is switched OFF
            // before Ingredients is switched ON. Each insert is guarded by NOT EXISTS on its Id.
            // Running the script against a database that already holds Id 2005 skips that row and
            // keeps the existing data unchanged. Every seeded item starts with QtyOnHand 0,
            // MinimumStock 0 and IsActive 1, and CreatedAt comes from the server's UTC clock.
            migrationBuilder.Sql(@"
SET IDENTITY_INSERT InventoryItems ON;
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2001, N'Thịt bò Wagyu', 'AUT-MEAT-001', N'g', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2001);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2002, N'Thịt heo', 'AUT-MEAT-002', N'g', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2002);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2003, N'Giòn bì', 'AUT-CRISP', N'g', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2003);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2004, N'Dừa nạo', 'AUT-COCO', N'g', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2004);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2005, N'Đồng xu nướng mè đen', 'AUT-COIN', N'g', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2005);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2006, N'Thịt lợn sữa quay', 'AUT-PIG', N'g', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2006);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2007, N'Phô mai nóng chảy', 'AUT-CHEESE', N'g', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2007);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2008, N'Trà vải ô long (1 phần)', 'AUT-LYCHEE-TEA', N'part', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2008);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2009, N'Cà phê rang xay (1 phần)', 'AUT-COFFEE-GROUND', N'part', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2009);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2010, N'Sữa đặc / kem đánh bông', 'AUT-COBERTURA', N'g', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2010);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2011, N'Thịt nguội', 'AUT-HAM', N'g', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2011);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2012, N'Sữa chua Hy Lạp (part)', 'AUT-YOGURT', N'part', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2012);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2013, N'Khoai tây (part)', 'AUT-TORTILLA', N'part', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2013);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2014, N'Sữa chua (part)', 'AUT-BASE-LASSIE', N'part', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2014);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2015, N'Xoài tươi nước ép', 'AUT-MANGO', N'g', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2015);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2016, N'Dâu tươi', 'AUT-STRAWBERRY', N'g', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2016);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2017, N'Đá xay topping', 'AUT-ICE-BLEND', N'g', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2017);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2018, N'Khoai lang tía / ube (part)', 'AUT-UBE', N'part', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2018);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2019, N'Hành hoa, ngò rí, upsell ngọt', 'AUT-GARNISH', N'g', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2019);
INSERT INTO InventoryItems (Id, Name, SKU, Unit, QtyOnHand, MinimumStock, IsActive, CreatedAt)
SELECT 2020, N'Mè rang', 'AUT-SESAME', N'g', 0, 0, 1, SYSUTCDATETIME()
WHERE NOT EXISTS (SELECT 1 FROM InventoryItems WHERE Id = 2020);
SET IDENTITY_INSERT InventoryItems OFF;

SET IDENTITY_INSERT Ingredients ON;
INSERT INTO Ingredients (Id, Name, IsActive, DisplayOrder, IngredientGroupId)
SELECT 6001, N'Thịt bò Wagyu', 1, 60010, NULL
WHERE NOT EXISTS (SELECT 1 FROM Ingredients WHERE Id = 6001);
SET IDENTITY_INSERT Ingredients OFF;
");


            // The composite key puts InventoryItemId first. That order lets one index serve the
            // foreign-key lookup and also range queries over OccurredAt for a single item, for
            // example its movements inside one day.
            migrationBuilder.CreateIndex(
                name: "IX_InventoryMovements_InventoryItemId_OccurredAt",
                table: "InventoryMovements",
                columns: new[] { "InventoryItemId", "OccurredAt" });

            // Indexes the nullable alternative reference so checks made when an ingredient is
            // deleted, and joins on this column, do not scan the table.
            migrationBuilder.CreateIndex(
                name: "IX_ModifierOptionIngredientRequirement_AlternativeIngredientId",
                table: "ModifierOptionIngredientRequirement",
                column: "AlternativeIngredientId");

            // IngredientId gets its own index because the unique index below leads with
            // ModifierOptionId and cannot serve lookups by ingredient alone.
            migrationBuilder.CreateIndex(
                name: "IX_ModifierOptionIngredientRequirement_IngredientId",
                table: "ModifierOptionIngredientRequirement",
                column: "IngredientId");

            // The filter limits uniqueness to rows that name an alternative. A second row (option
            // 5, ingredient 7, alternative 9) is rejected. Two rows (5, 7, NULL) are both
            // accepted, because NULL rows fall outside the index.
            migrationBuilder.CreateIndex(
                name: "IX_ModifierOptionIngredientRequirement_ModifierOptionId_IngredientId_AlternativeIngredientId",
                table: "ModifierOptionIngredientRequirement",
                columns: new[] { "ModifierOptionId", "IngredientId", "AlternativeIngredientId" },
                unique: true,
                filter: "[AlternativeIngredientId] IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both new tables are dropped before the columns. Their foreign keys to
            // InventoryItems, Ingredients and ModifierOptions go away with them.
            migrationBuilder.DropTable(
                name: "InventoryMovements");

            migrationBuilder.DropTable(
                name: "ModifierOptionIngredientRequirement");

            // Dropping these columns discards whatever values were stored in them.
            migrationBuilder.DropColumn(
                name: "InventoryStockMode",
                table: "ModifierGroups");

            migrationBuilder.DropColumn(
                name: "IngredientGroupId",
                table: "Ingredients");

            // Up gave this column a default, which creates a default constraint. EF Core's SQL
            // Server provider drops that constraint as part of DropColumn.
            migrationBuilder.DropColumn(
                name: "Unit",
                table: "InventoryItems");
        }
    }
}
