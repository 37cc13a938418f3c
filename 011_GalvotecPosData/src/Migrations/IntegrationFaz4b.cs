/*
 * Undoes the IntegrationFaz4b schema changes when EF Core rolls the database back past this
 * migration. It removes two IntegrationLog indexes and three of its columns, the FiscalReports
 * trigger, five tables, a Payments index, and added columns on Products, Payments and Orders. The
 * steps run in the order written, and each index is dropped before the columns of its table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    public partial class IntegrationFaz4b : Migration
    {
        /// <summary>
        /// Every object named here must exist when Down runs, because these DropIndex, DropColumn
        /// and DropTable calls have no existence check, so one missing object makes the rollback
        /// fail.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both IntegrationLog indexes are removed before the Related* column drops below, so
            // no index still refers to a column when it goes; SQL Server refuses to drop an
            // indexed column.
            migrationBuilder.DropIndex(
                name: "IdxIntegrationLog_RelatedWire",
                table: "IntegrationLog");

            migrationBuilder.DropIndex(
                name: "IdxIntegrationLog_RelatedSetId",
                table: "IntegrationLog");

            migrationBuilder.DropColumn(name: "RelatedFromNo", table: "IntegrationLog");
            migrationBuilder.DropColumn(name: "RelatedToNo", table: "IntegrationLog");
            migrationBuilder.DropColumn(name: "RelatedSetId", table: "IntegrationLog");

            // FiscalReports üzerindeki immütabilite tetiği
            migrationBuilder.Sql(
                "DROP TRIGGER IF EXISTS [dbo].[trg_FiscalReports_Immutable];",
                suppressTransaction: false);

            migrationBuilder.DropTable(
                name: "ChannelMenuMappings");

            migrationBuilder.DropTable(
                name: "ChannelOrders");

            // FiscalReports is dropped after the trigger statement above. That statement's IF
            // EXISTS lets a database without the trigger still roll back, and suppressTransaction
            // false keeps it in the same transaction as these drops.
            migrationBuilder.DropTable(
                name: "FiscalReports");

            migrationBuilder.DropTable(
                name: "IntegrationSettings");

            migrationBuilder.DropTable(
                name: "LoyaltyTransactions");

            // This index is dropped ahead of the ExternalTransactionId column further down, for
            // the same reason as the IntegrationLog indexes.
            migrationBuilder.DropIndex(
                name: "IX_Payments_ExternalTransactionId",
                table: "Payments");

            migrationBuilder.DropColumn(
                name: "ImageUrl",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "CardAuthCode",
                table: "Payments");

            migrationBuilder.DropColumn(
                name: "CardBankName",
                table: "Payments");

            migrationBuilder.DropColumn(
                name: "CardMaskedPan",
                table: "Payments");

            migrationBuilder.DropColumn(
                name: "ExternalTransactionId",
                table: "Payments");

            migrationBuilder.DropColumn(
                name: "FiscalEkuNo",
                table: "Payments");
            migrationBuilder.DropColumn(
                name: "FiscalReceiptNo",
                table: "Payments");

            migrationBuilder.DropColumn(
                name: "FiscalZNo",
                table: "Payments");

            migrationBuilder.DropColumn(
                name: "BuyerAddress",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "BuyerEmail",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "BuyerName",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "BuyerTaxId",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "BuyerTaxOffice",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "DocumentType",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "DocumentWarning",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "FiscalEkuNo",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "FiscalRecoveryAt",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "FiscalRecoveryNote",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "FiscalRecoveryRequired",
                table: "Orders");

            // FiscalZNo and FiscalEkuNo exist on both Payments and Orders, so each table needs its
            // own DropColumn call, since one operation targets one table.
            migrationBuilder.DropColumn(
                name: "FiscalZNo",
                table: "Orders");
        }
    }
}
