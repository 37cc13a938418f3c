using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Galvotec.Pos.Data;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    public partial class InventoryFaz7b : Migration
    {
        /// <summary>
        /// Creates the link table only.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "CentralMenuLinks",
                columns: table => new
                {
                    Kind = table.Column<byte>(type: "tinyint", nullable: false),
                    CentralId = table.Column<int>(type: "int", nullable: false),
                    LocalId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // Composite key on (Kind, CentralId) allows one local link per central entry
                    // of each kind; the same CentralId may recur under different kinds. LocalId is
                    // not unique, so several central entries can map to one local entry.
                    table.PrimaryKey("PK_CentralMenuLinks", x => new { x.Kind, x.CentralId });
                });
        }
    }
}
