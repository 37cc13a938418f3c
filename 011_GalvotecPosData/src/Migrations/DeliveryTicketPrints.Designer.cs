using System;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261101120913_DeliveryTicketPrints")]
    public partial class DeliveryTicketPrints : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "DeliveryTicketPrints",
                columns: table => new
                {
                    OrderId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PrintCount = table.Column<int>(type: "int", nullable: false),
                    PayloadJson = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: false),
                    LastPrintedDeviceId = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: true),
                    LastPrintedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    LastReprintedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    LastReprintedDeviceId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeliveryTicketPrints", x => x.OrderId);
                });

            migrationBuilder.CreateIndex(
                name: "IX_DeliveryTicketPrints_LastPrintedAt",
                table: "DeliveryTicketPrints",
                column: "LastPrintedAt");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "DeliveryTicketPrints");
        }
    }
}
