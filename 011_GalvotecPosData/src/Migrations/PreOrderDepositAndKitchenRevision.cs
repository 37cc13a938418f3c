/*
 * Adds two deposit-amount columns and a kitchen-ticket flag to ReservationPreOrders, then
 * backfills the applied amount for existing rows from their deposit timestamps. Down drops the
 * three columns again.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Galvotec.Pos.Data;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261004222319_PreOrderDepositAndKitchenRevision")]
    public partial class PreOrderDepositAndKitchenRevision : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with a default of 0, so existing rows start at 0 until the backfill
            // below.
            migrationBuilder.AddColumn<decimal>(
                name: "DepositAppliedAmount",
                table: "ReservationPreOrders",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // Nullable and not backfilled, so existing rows are left null here.
            migrationBuilder.AddColumn<decimal>(
                name: "DepositRefundedAmount",
                table: "ReservationPreOrders",
                type: "decimal(18,2)",
                precision: 18,
                scale: 2,
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "KitchenTicketRevised",
                table: "ReservationPreOrders",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Runs after the AddColumn calls because it writes DepositAppliedAmount. Rows with an
            // applied deposit and no refund copy DepositAmount; every other row keeps 0.
            migrationBuilder.Sql(@"UPDATE ReservationPreOrders SET DepositAppliedAmount = DepositAmount WHERE DepositAppliedAt IS NOT NULL AND DepositRefundedAt IS NULL;");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards the stored amounts and flags.
            migrationBuilder.DropColumn(name: "DepositAppliedAmount", table: "ReservationPreOrders");
            migrationBuilder.DropColumn(name: "DepositRefundedAmount", table: "ReservationPreOrders");
            migrationBuilder.DropColumn(name: "KitchenTicketRevised", table: "ReservationPreOrders");
        }
    }
}
