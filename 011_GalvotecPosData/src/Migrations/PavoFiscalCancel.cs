/*
 * Reverts this schema migration by dropping three fiscal tables and two fiscal columns from
 * Orders; Entity Framework Core runs Down when the migration is rolled back.
 */
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    public partial class PavoFiscalCancel : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each dropped table loses all its rows.
            migrationBuilder.DropTable(
                name: "FiscalCancellations");

            migrationBuilder.DropTable(
                name: "FiscalReconciliationItems");

            migrationBuilder.DropTable(
                name: "FiscalReconciliationRuns");

            // Dropping these columns deletes their values from every row in Orders.
            migrationBuilder.DropColumn(
                name: "FiscalSaleAttempt",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "FiscalSaleKey",
                table: "Orders");
        }
    }
}
