/*
 * Rolls this migration back by dropping the QrMenuStats and QrTableRequests tables.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    public partial class QrTableRequests : Migration
    {
        /// <summary>
        /// Runs on rollback; dropping the tables also deletes every row stored in them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "QrMenuStats");

            migrationBuilder.DropTable(
                name: "QrTableRequests");
        }
    }
}
