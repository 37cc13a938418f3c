/*
 * Adds two nullable Guid columns to StockItems and ties one of them to Products, so a stock item
 * can point at one product. Down undoes these steps in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261004083827_StockMenuLink")]
    public partial class StockMenuLink : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This column gets no index or foreign key in this migration.
            migrationBuilder.AddColumn<Guid>(
                name: "DefaultPurchaseConversionId",
                table: "StockItems",
                type: "uniqueidentifier",
                nullable: true);

            // Nullable, so existing rows get NULL and need no default value.
            migrationBuilder.AddColumn<Guid>(
                name: "LinkedProductId",
                table: "StockItems",
                type: "uniqueidentifier",
                nullable: true);

            // The filter leaves NULL rows out of the uniqueness check, so many rows can be
            // unlinked while any product id appears on one row at most.
            migrationBuilder.CreateIndex(
                name: "IX_StockItems_LinkedProductId",
                table: "StockItems",
                column: "LinkedProductId",
                unique: true,
                filter: "[LinkedProductId] IS NOT NULL");

            // Restrict makes the database refuse to delete a Product that a stock item still
            // references.
            migrationBuilder.AddForeignKey(
                name: "FK_StockItems_Products_LinkedProductId",
                table: "StockItems",
                column: "LinkedProductId",
                principalTable: "Products",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint and index come off first because they depend on the column dropped
            // below.
            migrationBuilder.DropForeignKey(
                name: "FK_StockItems_Products_LinkedProductId",
                table: "StockItems");

            migrationBuilder.DropIndex(
                name: "IX_StockItems_LinkedProductId",
                table: "StockItems");

            migrationBuilder.DropColumn(
                name: "DefaultPurchaseConversionId",
                table: "StockItems");

            migrationBuilder.DropColumn(
                name: "LinkedProductId",
                table: "StockItems");
        }
    }
}
