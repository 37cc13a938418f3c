/*
 * Rolls back the promotions schema for Entity Framework Core by dropping the three promotion
 * tables, then two Orders indexes, then the promotion, coupon, loyalty and staff-discount columns
 * on Orders and OrderLines. The steps run in the order written, and any data in these tables and
 * columns is lost.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    /// <inheritdoc />
    public partial class Promotions : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Redemptions go first, then coupons, then promotions, so if a table references the
            // next one, no drop fails on a reference that still exists.
            migrationBuilder.DropTable(
                name: "PromotionCouponRedemptions");

            migrationBuilder.DropTable(
                name: "PromotionCoupons");

            migrationBuilder.DropTable(
                name: "Promotions");

            // Indexes are removed before their columns, since providers such as SQL Server refuse
            // to drop a column an index still covers; by EF naming this one covers CouponCode.
            migrationBuilder.DropIndex(
                name: "IX_Orders_CouponCode",
                table: "Orders");

            // Composite index on StaffDiscountUserId and BusinessDate; only StaffDiscountUserId is
            // dropped below, so BusinessDate stays on Orders.
            migrationBuilder.DropIndex(
                name: "IX_Orders_StaffDiscountUserId_BusinessDate",
                table: "Orders");

            // Thirteen Orders columns follow; existing order rows keep their other values.
            migrationBuilder.DropColumn(
                name: "AppliedPromotionsJson",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "CouponCode",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "CouponPromotionId",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "LoyaltyMemberRef",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "PromotionBasketId",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "PromotionBasketLabel",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "PromotionDiscountAmount",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "PromotionsEvaluatedAt",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "PromotionsFrozenAt",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "StaffDiscountApprovedByUserId",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "StaffDiscountUserId",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "StaffDiscountUserName",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "SuppressedPromotionsJson",
                table: "Orders");

            // The five per-line promotion columns are dropped last.
            migrationBuilder.DropColumn(
                name: "AddedByPromotion",
                table: "OrderLines");

            migrationBuilder.DropColumn(
                name: "PromotionDiscountAmount",
                table: "OrderLines");

            migrationBuilder.DropColumn(
                name: "PromotionGiftQuantity",
                table: "OrderLines");

            migrationBuilder.DropColumn(
                name: "PromotionId",
                table: "OrderLines");

            migrationBuilder.DropColumn(
                name: "PromotionLabel",
                table: "OrderLines");
        }
    }
}
