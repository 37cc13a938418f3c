/*
 * Rolls the schema back by dropping the LoyaltyCounterTopUps table and the Kind and RefId columns
 * of CashMovements.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    public partial class LoyaltyCounterTopUp : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "LoyaltyCounterTopUps");

            // Dropping these columns discards any values stored in them.
            migrationBuilder.DropColumn(
                name: "Kind",
                table: "CashMovements");

            migrationBuilder.DropColumn(
                name: "RefId",
                table: "CashMovements");
        }
    }
}
