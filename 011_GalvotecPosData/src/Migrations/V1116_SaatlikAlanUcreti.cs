/*
 * Adds timed-charge support to the schema. Up adds nine nullable timing columns to OrderLines and
 * five time-charge setting columns to Areas. Down drops exactly the same fourteen columns, so
 * running Down after Up restores both tables to their earlier shape and discards whatever those
 * columns held. The DbContext and Migration attributes bind the class to PosDbContext and give it
 * the identifier that Entity Framework Core uses to order and record applied migrations.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261021205802_V1116_SaatlikAlanUcreti")]
    public partial class V1116_SaatlikAlanUcreti : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The type nvarchar(200) and maxLength 200 keep the model and the column in agreement,
            // so a reason longer than 200 characters does not fit the column.
            migrationBuilder.AddColumn<string>(
                name: "TimeAdjustReason",
                table: "OrderLines",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: true);

            // All nine OrderLines columns are nullable and have no default, so rows that exist
            // when Up runs get null in each of them, and code reading them must handle null.
            migrationBuilder.AddColumn<Guid>(
                name: "TimeAdjustedByUserId",
                table: "OrderLines",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "TimeMinimumUnits",
                table: "OrderLines",
                type: "int",
                nullable: true);

            // The datetimeoffset type stores the offset with each time, so values written under
            // different offsets still compare by the same instant.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "TimePausedAt",
                table: "OrderLines",
                type: "datetimeoffset",
                nullable: true);

            // As an int, this column holds whole seconds only, up to int.MaxValue, which is about
            // 68 years.
            migrationBuilder.AddColumn<int>(
                name: "TimePausedSeconds",
                table: "OrderLines",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "TimeStartedAt",
                table: "OrderLines",
                type: "datetimeoffset",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "TimeStoppedAt",
                table: "OrderLines",
                type: "datetimeoffset",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "TimeToleranceMinutes",
                table: "OrderLines",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "TimeUnitMinutes",
                table: "OrderLines",
                type: "int",
                nullable: true);

            // A non-nullable column added to a table that already has rows needs a default.
            // Existing areas get true here, then 1, 0 and 60 in the next columns, and the database
            // applies the same defaults to inserts that omit these columns.
            migrationBuilder.AddColumn<bool>(
                name: "TimeChargeAutoStart",
                table: "Areas",
                type: "bit",
                nullable: false,
                defaultValue: true);

            migrationBuilder.AddColumn<int>(
                name: "TimeChargeMinimumUnits",
                table: "Areas",
                type: "int",
                nullable: false,
                defaultValue: 1);

            // Unlike the other Areas columns, this one is nullable with no default, so existing
            // areas start with no product set.
            migrationBuilder.AddColumn<Guid>(
                name: "TimeChargeProductId",
                table: "Areas",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "TimeChargeToleranceMinutes",
                table: "Areas",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Worked example: an area created before this migration ends up with auto start true,
            // minimum units 1, tolerance 0 and unit length 60.
            migrationBuilder.AddColumn<int>(
                name: "TimeChargeUnitMinutes",
                table: "Areas",
                type: "int",
                nullable: false,
                defaultValue: 60);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes the OrderLines columns first and then the Areas ones. None of these
            // columns depends on another, and any data stored in them is lost.
            migrationBuilder.DropColumn(
                name: "TimeAdjustReason",
                table: "OrderLines");

            migrationBuilder.DropColumn(
                name: "TimeAdjustedByUserId",
                table: "OrderLines");

            migrationBuilder.DropColumn(
                name: "TimeMinimumUnits",
                table: "OrderLines");

            migrationBuilder.DropColumn(
                name: "TimePausedAt",
                table: "OrderLines");

            migrationBuilder.DropColumn(
                name: "TimePausedSeconds",
                table: "OrderLines");

            migrationBuilder.DropColumn(
                name: "TimeStartedAt",
                table: "OrderLines");

            migrationBuilder.DropColumn(
                name: "TimeStoppedAt",
                table: "OrderLines");

            migrationBuilder.DropColumn(
                name: "TimeToleranceMinutes",
                table: "OrderLines");

            migrationBuilder.DropColumn(
                name: "TimeUnitMinutes",
                table: "OrderLines");

            // For SQL Server, dropping these columns also removes the default constraints that Up
            // created with them.
            migrationBuilder.DropColumn(
                name: "TimeChargeAutoStart",
                table: "Areas");

            migrationBuilder.DropColumn(
                name: "TimeChargeMinimumUnits",
                table: "Areas");

            migrationBuilder.DropColumn(
                name: "TimeChargeProductId",
                table: "Areas");

            migrationBuilder.DropColumn(
                name: "TimeChargeToleranceMinutes",
                table: "Areas");

            migrationBuilder.DropColumn(
                name: "TimeChargeUnitMinutes",
                table: "Areas");
        }
    }
}
