/*
 * Reverts an Entity Framework Core schema migration by dropping three tables, two indexes on
 * CashMovements and the columns added to CashMovements and CashRegisterSessions. Down runs when
 * the database is rolled back below this migration, and it undoes the schema changes through
 * MigrationBuilder calls in a fixed order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    /// <inheritdoc />
    public partial class ParaCek_KasaTanimi_PatronCekimi : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these three tables deletes every row they hold, so a rollback cannot be
            // undone by reapplying the migration alone.
            migrationBuilder.DropTable(
                name: "CashRegisters");

            migrationBuilder.DropTable(
                name: "CashWithdrawalSettlements");

            migrationBuilder.DropTable(
                name: "OwnerAccounts");

            // Both indexes are removed before the Purpose and ReversalOfMovementId columns they
            // cover, because some database providers refuse to drop a column that an index still
            // references.
            migrationBuilder.DropIndex(
                name: "IX_CashMovements_Purpose",
                table: "CashMovements");

            migrationBuilder.DropIndex(
                name: "IX_CashMovements_ReversalOfMovementId",
                table: "CashMovements");

            // The existing session rows remain, but whatever value each one held in RegisterId is
            // lost.
            migrationBuilder.DropColumn(
                name: "RegisterId",
                table: "CashRegisterSessions");

            // From here on, the CashMovements rows are kept, and each of these columns is dropped
            // with whatever values it held.
            migrationBuilder.DropColumn(
                name: "ApprovedByName",
                table: "CashMovements");

            migrationBuilder.DropColumn(
                name: "ApprovedByUserId",
                table: "CashMovements");

            migrationBuilder.DropColumn(
                name: "Note",
                table: "CashMovements");

            migrationBuilder.DropColumn(
                name: "OwnerAccountId",
                table: "CashMovements");

            migrationBuilder.DropColumn(
                name: "OwnerAccountName",
                table: "CashMovements");

            migrationBuilder.DropColumn(
                name: "Purpose",
                table: "CashMovements");

            migrationBuilder.DropColumn(
                name: "PurposeDetail",
                table: "CashMovements");

            migrationBuilder.DropColumn(
                name: "ReceivedByName",
                table: "CashMovements");

            migrationBuilder.DropColumn(
                name: "ReceivedByUserId",
                table: "CashMovements");

            migrationBuilder.DropColumn(
                name: "ReversalOfMovementId",
                table: "CashMovements");
        }
    }
}
