/*
 * Rolls back the purchase assistant schema by dropping five tables: settings, states, draft lines,
 * daily stock consumptions and, last, purchase drafts.
 */
namespace Galvotec.Pos.Data.Migrations;

public partial class PurchaseAssistant : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // Passing a null schema drops each table from the default schema.
        migrationBuilder.DropTable("PurchaseAssistantSettings", (string?)null);

        migrationBuilder.DropTable("PurchaseAssistantStates", (string?)null);

        migrationBuilder.DropTable("PurchaseDraftLines", (string?)null);

        migrationBuilder.DropTable("StockDailyConsumptions", (string?)null);

        migrationBuilder.DropTable("PurchaseDrafts", (string?)null);
    }
}
