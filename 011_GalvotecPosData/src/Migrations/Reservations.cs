/*
 * Rolls back the Reservations migration by dropping two tables through the EF Core migration
 * builder.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    public partial class Reservations : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also deletes every row stored in it.
            migrationBuilder.DropTable("Reservations");
            migrationBuilder.DropTable("ReservationSettings");
        }
    }
}
