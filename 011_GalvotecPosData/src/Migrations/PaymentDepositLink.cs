using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261004231716_PaymentDepositLink")]
    public partial class PaymentDepositLink : Migration
    {
        /// <summary>Rezervasyon siparişlerine bağlı, iptal edilmemiş kapora Payment'larından
        /// gerçek tahsil tutarını kapora olarak geri kazanır.</summary>
        public const string AppliedFromPaymentsSql = """

            UPDATE pre SET DepositAppliedAmount = ISNULL((SELECT SUM(p.Amount) FROM Payments p
                WHERE p.OrderId = pre.TransferredOrderId AND p.IsVoided = 0 AND p.Reference = N'Kapora · rezervasyon'), 0)
            FROM ReservationPreOrders pre
            WHERE pre.TransferredOrderId IS NOT NULL AND pre.DepositAmount > 0;
            """;

        /// <summary>Refund kaydı olup tutarı bilinmeyenler için iade = toplam − uygulanan (uygulanan
        /// tutar bu taramadan ÖNCE kalıcılaşmış olmalı — sırayla korunur: alan eklenir → AppliedAmount
        /// geri kazanılır → bu backfill).</summary>
        public const string RefundedAmountBackfillSql = """

            UPDATE ReservationPreOrders
            SET DepositRefundedAmount = CASE WHEN DepositAmount > DepositAppliedAmount THEN DepositAmount - DepositAppliedAmount ELSE 0 END
            WHERE DepositRefundedAt IS NOT NULL AND DepositRefundedAmount IS NULL;
            """;

        /// <summary>Eski kapora ödemelerini, siparişi aktarılan rezervasyon ön siparişine bağlar
        /// (DepositPreOrderId); yalnızca sipariş tarihi için iş günü kaydı bulunmayanlar işaretlenir.</summary>
        public const string MarkLegacyPaymentsSql = """

            UPDATE p SET DepositPreOrderId = pre.Id
            FROM Payments p
            JOIN ReservationPreOrders pre ON pre.TransferredOrderId = p.OrderId
            JOIN Orders o ON o.Id = p.OrderId
            WHERE p.DepositPreOrderId IS NULL AND p.Reference = N'Kapora · rezervasyon'
              AND NOT EXISTS (SELECT 1 FROM BusinessDays b WHERE b.[Date] = o.BusinessDate);
            """;

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<System.Guid>(
                name: "DepositPreOrderId",
                table: "Payments",
                type: "uniqueidentifier",
                nullable: true);

            // The filter keeps the many unlinked payments, where the value is NULL, out of the
            // index.
            migrationBuilder.CreateIndex(
                name: "IX_Payments_DepositPreOrderId",
                table: "Payments",
                column: "DepositPreOrderId",
                filter: "[DepositPreOrderId] IS NOT NULL");

            // Applied amounts must be written first, because the refund backfill reads
            // DepositAppliedAmount. Pre-orders with no matching non-voided deposit payment get 0
            // through ISNULL, not NULL.
            migrationBuilder.Sql(AppliedFromPaymentsSql);
            // Refund is clamped at zero. Deposit 500 with 300 applied gives 200, while 600 applied
            // gives 0.
            migrationBuilder.Sql(RefundedAmountBackfillSql);
            // Needs the DepositPreOrderId column added above. Rows already linked are left as they
            // are, and only orders whose BusinessDate has no BusinessDays row are marked.
            migrationBuilder.Sql(MarkLegacyPaymentsSql);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index must go before the column, since SQL Server refuses to drop a column that
            // an index still references.
            migrationBuilder.DropIndex(name: "IX_Payments_DepositPreOrderId", table: "Payments");
            migrationBuilder.DropColumn(name: "DepositPreOrderId", table: "Payments");
        }
    }
}
