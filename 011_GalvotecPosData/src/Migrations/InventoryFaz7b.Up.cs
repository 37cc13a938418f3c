using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Galvotec.Pos.Data;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
#if false // repeats the attributes on InventoryFaz7b in InventoryFaz7b.cs, the copy built
    [DbContext(typeof(PosDbContext))]
    [Migration("20261001235920_InventoryFaz7b")]
#endif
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
#if false // repeats Down in InventoryFaz7b.cs, the copy built (it drops CentralMenuLinks too)

        /// <summary>
        /// Rolling back drops the table and every stored link with it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "CentralMenuLinks");
        }
#endif
    }
}
