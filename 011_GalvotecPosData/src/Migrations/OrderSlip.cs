/*
 * Adds two nullable timestamp columns, ReceivedAt and SentAt, to the PurchaseDrafts table, and
 * drops them again on rollback; EF Core runs Up when it applies the migration and Down when it
 * reverts it.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261004130718_OrderSlip")]
    public partial class OrderSlip : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows that already exist get null instead of needing a default value.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "ReceivedAt",
                table: "PurchaseDrafts",
                type: "datetimeoffset",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "SentAt",
                table: "PurchaseDrafts",
                type: "datetimeoffset",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any timestamps stored in them, so a rollback loses
            // that data.
            migrationBuilder.DropColumn(
                name: "ReceivedAt",
                table: "PurchaseDrafts");

            migrationBuilder.DropColumn(
                name: "SentAt",
                table: "PurchaseDrafts");
        }
    }
}
