/*
 * Adds a nullable Guid column ReversalOfId to SupplierPayments with a filtered unique index in Up,
 * and Down undoes both in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261102034549_TedarikciOdemesiGeriAlma")]
    public partial class TedarikciOdemesiGeriAlma : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows stay valid and simply hold null.
            migrationBuilder.AddColumn<Guid>(
                name: "ReversalOfId",
                table: "SupplierPayments",
                type: "uniqueidentifier",
                nullable: true);

            // The filter lets many rows keep null, while each non-null ReversalOfId may appear in
            // only one row.
            migrationBuilder.CreateIndex(
                name: "IX_SupplierPayments_ReversalOfId",
                table: "SupplierPayments",
                column: "ReversalOfId",
                unique: true,
                filter: "[ReversalOfId] IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index goes first because it depends on the column about to be dropped.
            migrationBuilder.DropIndex(
                name: "IX_SupplierPayments_ReversalOfId",
                table: "SupplierPayments");

            // Any stored ReversalOfId values are lost here.
            migrationBuilder.DropColumn(
                name: "ReversalOfId",
                table: "SupplierPayments");
        }
    }
}
