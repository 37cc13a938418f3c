/*
 * Reverses a PosDbContext migration: on rollback past it, EF Core calls Down, which drops the
 * FiscalReturns table and every row it holds.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Galvotec.Pos.Data;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261102121919_PavoKismiIade")]
    public partial class PavoKismiIade : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // A null schema leaves the table name unqualified, so the provider's default schema
            // applies.
            migrationBuilder.DropTable(name: "FiscalReturns", schema: null);
        }
    }
}
