using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261021210016_V1116T_WeighedProduct")]
    public partial class V1116T_WeighedProduct : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Terazili ürünler (SaleUnit=Weighed) için tartı PLU'su + satış birimi.
            // SaleUnit: varsayılan 0 (Adet); mevcut tüm ürünler adet olarak kalır.
            migrationBuilder.AddColumn<int>(
                name: "SaleUnit",
                table: "Products",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "ScalePlu",
                table: "Products",
                type: "nvarchar(6)",
                maxLength: 6,
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_Products_ScalePlu",
                table: "Products",
                column: "ScalePlu",
                filter: "[ScalePlu] IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_Products_ScalePlu",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "SaleUnit",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "ScalePlu",
                table: "Products");
        }
    }
}
