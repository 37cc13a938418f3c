#pragma warning disable 1591

using Microsoft.EntityFrameworkCore.Migrations;

namespace Galvotec.Pos.Data.Migrations
{
    public partial class FiscalJobs : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "FiscalJobs");

            migrationBuilder.DropColumn(
                name: "FiscalJobId",
                table: "IdempotencyRecords");
        }
    }
}
