/*
 * Adds four nullable columns to Products and two to Orders; Down drops the same six, so rolling
 * back discards whatever values they hold.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261008220424_V111_SoldOutAndDeliveryStage")]
    public partial class V111_SoldOutAndDeliveryStage : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every added column is nullable with no default, so existing rows read NULL after Up
            // and nothing is backfilled here.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "AvailabilityChangedAt",
                table: "Products",
                type: "datetimeoffset",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "SoldOutAt",
                table: "Products",
                type: "datetimeoffset",
                nullable: true);

            // The type and maxLength both cap the text at 60 characters, so a longer value fails
            // on write instead of being stored.
            migrationBuilder.AddColumn<string>(
                name: "SoldOutBy",
                table: "Products",
                type: "nvarchar(60)",
                maxLength: 60,
                nullable: true);

            // Stored as a plain int, so the database attaches no meaning to its numbers; only the
            // code that reads them interprets them.
            migrationBuilder.AddColumn<int>(
                name: "SoldOutSource",
                table: "Products",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "DeliveryStage",
                table: "Orders",
                type: "int",
                nullable: true);

            // datetimeoffset keeps the UTC offset with the time, as the datetimeoffset columns
            // added to Products do.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "DeliveryStageAt",
                table: "Orders",
                type: "datetimeoffset",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No column depends on another, so the order of these drops does not matter.
            migrationBuilder.DropColumn(
                name: "AvailabilityChangedAt",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "SoldOutAt",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "SoldOutBy",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "SoldOutSource",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "DeliveryStage",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "DeliveryStageAt",
                table: "Orders");
        }
    }
}
