/*
 * Adds three columns and one index to the Payments table. Down undoes Up by dropping the index
 * first and then the columns.
 */
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Galvotec.Pos.Data.Migrations;

// Rozdělená platba = více Payments. Payment dostává nullable FiscalSaleKey,
// nullable FiscalShare a OwnReceipt.
//
// Filtered index přes FiscalSaleKey — nejde o unique: rozdělená platba má více
// Payments se stejným klíčem.
//
// Existující řádky dostanou OwnReceipt = false.
[DbContext(typeof(PosDbContext))]
[Migration("20261016204946_V1171_PaymentPartReceipt")]
public partial class V1171_PaymentPartReceipt : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is capped at nvarchar(40) rather than nvarchar(max) because SQL Server cannot
        // use an nvarchar(max) column as an index key, and the index below keys on this column.
        migrationBuilder.AddColumn<string>(
            name: "FiscalSaleKey",
            table: "Payments",
            type: "nvarchar(40)",
            maxLength: 40,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "FiscalShare",
            table: "Payments",
            type: "nvarchar(max)",
            maxLength: 200,
            nullable: true);

        // A non-nullable column added to a table that already has rows needs a default value.
        // Without defaultValue, the ALTER TABLE would fail on existing Payments rows.
        migrationBuilder.AddColumn<bool>(
            name: "OwnReceipt",
            table: "Payments",
            type: "bit",
            nullable: false,
            defaultValue: false);

        // The filter keeps NULL keys out of the index, so the rows that existed before this
        // migration add no entries to it.
        migrationBuilder.CreateIndex(
            name: "IX_Payments_FiscalSaleKey",
            table: "Payments",
            column: "FiscalSaleKey",
            filter: "[FiscalSaleKey] IS NOT NULL");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index must go before FiscalSaleKey is dropped, because SQL Server refuses to drop a
        // column that an index still references.
        migrationBuilder.DropIndex(
            name: "IX_Payments_FiscalSaleKey",
            table: "Payments");

        migrationBuilder.DropColumn(
            name: "FiscalSaleKey",
            table: "Payments");

        migrationBuilder.DropColumn(
            name: "FiscalShare",
            table: "Payments");

        migrationBuilder.DropColumn(
            name: "OwnReceipt",
            table: "Payments");
    }
}
