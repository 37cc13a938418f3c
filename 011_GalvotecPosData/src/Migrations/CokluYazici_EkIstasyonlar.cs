/*
 * Adds a nullable ExtraStations text column of up to 170 characters to the Products, OrderLines
 * and Categories tables. Down drops the same three columns, and the attributes bind this migration
 * to PosDbContext.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Galvotec.Pos.Data;
#nullable disable
namespace Galvotec.Pos.Data.Migrations
{
    [DbContext(typeof(PosDbContext))][Migration("20261101121313_CokluYazici_EkIstasyonlar")]
    public partial class CokluYazici_EkIstasyonlar : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable and has no default, rows that already exist get NULL
            // here.
            migrationBuilder.AddColumn<string>(name: "ExtraStations", table: "Products", type: "nvarchar(170)", maxLength: 170, nullable: true);
            migrationBuilder.AddColumn<string>(name: "ExtraStations", table: "OrderLines", type: "nvarchar(170)", maxLength: 170, nullable: true);
            migrationBuilder.AddColumn<string>(name: "ExtraStations", table: "Categories", type: "nvarchar(170)", maxLength: 170, nullable: true);
        }
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any values stored in them.
            migrationBuilder.DropColumn(name: "ExtraStations", table: "Products");
            migrationBuilder.DropColumn(name: "ExtraStations", table: "OrderLines");
            migrationBuilder.DropColumn(name: "ExtraStations", table: "Categories");
        }
    }
}
