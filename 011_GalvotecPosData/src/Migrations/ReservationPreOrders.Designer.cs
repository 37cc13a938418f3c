using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Galvotec.Pos.Data.Migrations;

public partial class ReservationPreOrders : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "ReservationPreOrderLines");

        migrationBuilder.DropTable(
            name: "SetMenuItems");

        migrationBuilder.DropTable(
            name: "ReservationPreOrders");

        migrationBuilder.DropTable(
            name: "SetMenus");
    }
}
#pragma warning restore CA1814
