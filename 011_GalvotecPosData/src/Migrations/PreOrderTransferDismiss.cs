/*
 * Schema migration that adds three nullable columns to the ReservationPreOrders table for
 * recording a transfer dismissal: a reason, a timestamp and who dismissed it. Down drops the same
 * three columns, reversing Up exactly.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261007003112_PreOrderTransferDismiss")]
    public partial class PreOrderTransferDismiss : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no default value and receive null; maxLength 200
            // matches the nvarchar(200) store type.
            migrationBuilder.AddColumn<string>(
                name: "TransferDismissReason",
                table: "ReservationPreOrders",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: true);

            // datetimeoffset stores the UTC offset along with the instant, unlike datetime2.
            migrationBuilder.AddColumn<System.DateTimeOffset>(
                name: "TransferDismissedAt",
                table: "ReservationPreOrders",
                type: "datetimeoffset",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TransferDismissedBy",
                table: "ReservationPreOrders",
                type: "nvarchar(60)",
                maxLength: 60,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any stored dismissal data, so rolling back loses it.
            migrationBuilder.DropColumn(
                name: "TransferDismissReason",
                table: "ReservationPreOrders");

            migrationBuilder.DropColumn(
                name: "TransferDismissedAt",
                table: "ReservationPreOrders");

            migrationBuilder.DropColumn(
                name: "TransferDismissedBy",
                table: "ReservationPreOrders");
        }
    }
}
