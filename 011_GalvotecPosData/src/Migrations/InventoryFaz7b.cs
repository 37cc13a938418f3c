/*
 * Rolls back an Entity Framework Core migration for PosDbContext: Down runs the SQL script in
 * SecuritySql.DropInventoryTriggers and then drops fourteen tables one at a time.
 */
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261001235920_InventoryFaz7b")]
    public partial class InventoryFaz7b : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The trigger script runs before any table is dropped, so it executes while all the
            // tables still exist.
            migrationBuilder.Sql(SecuritySql.DropInventoryTriggers);

            migrationBuilder.DropTable(name: "BranchProfile");

            migrationBuilder.DropTable(name: "CentralMenuLinks");

            migrationBuilder.DropTable(name: "MenuPackageImports");

            migrationBuilder.DropTable(name: "ModifierStockEffects");

            migrationBuilder.DropTable(name: "RecipeLines");

            migrationBuilder.DropTable(name: "StockDocumentLines");

            migrationBuilder.DropTable(name: "StockItemConversions");

            migrationBuilder.DropTable(name: "StockLineStates");

            migrationBuilder.DropTable(name: "StockMovements");

            migrationBuilder.DropTable(name: "Suppliers");

            // Recipes, StockDocuments, StockItems and Warehouses are dropped last. Where foreign
            // keys exist, a referenced table can only be dropped after the tables that point to
            // it, so moving these earlier could make the rollback fail.
            migrationBuilder.DropTable(name: "Recipes");

            migrationBuilder.DropTable(name: "StockDocuments");

            migrationBuilder.DropTable(name: "StockItems");

            migrationBuilder.DropTable(name: "Warehouses");
        }
    }
}
