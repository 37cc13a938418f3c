#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Galvotec.Pos.Data.Migrations
{
    /// <summary>
    /// Gelen Arama Özelliği: IncomingCall ve BlockedCaller tabloları.
    /// </summary>
    public partial class GelenArama_IncomingCalls : Migration
    {
        /// <summary>
        /// Rolling back drops both tables and the GelenAramalar table Up creates, each only where it
        /// exists, so every stored blocked caller and received call is lost; nothing copies the rows
        /// elsewhere first.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("""
                DROP TABLE IF EXISTS BlockedCallers;
                DROP TABLE IF EXISTS IncomingCalls;
                DROP TABLE IF EXISTS GelenAramalar;
                """);
        }
    }
}
