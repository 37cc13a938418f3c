/*
 * Schema migration that extends the IntegrationLog table with three optional columns and indexes
 * them; the columns are added before the indexes that reference them.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    /// <summary>
    /// 2026-10-01: IntegrationLog tablosuna RelatedFromNo / RelatedToNo /
    /// RelatedSetId kolonlarını ekler.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20261001223943_IntegrationFaz4b")]
    public partial class IntegrationFaz4b : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows simply get NULL and no default value is needed.
            migrationBuilder.AddColumn<string>(
                name: "RelatedFromNo",
                table: "IntegrationLog",
                type: "nvarchar(50)",
                maxLength: 50,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "RelatedToNo",
                table: "IntegrationLog",
                type: "nvarchar(50)",
                maxLength: 50,
                nullable: true);

            // Guid column, nullable like the two string columns above.
            migrationBuilder.AddColumn<Guid>(
                name: "RelatedSetId",
                table: "IntegrationLog",
                type: "uniqueidentifier",
                nullable: true);

            // RelatedFromNo leads this composite index, so queries on both numbers or on
            // RelatedFromNo alone can seek it, but queries on RelatedToNo alone cannot.
            migrationBuilder.CreateIndex(
                name: "IdxIntegrationLog_RelatedWire",
                table: "IntegrationLog",
                columns: new[] { "RelatedFromNo", "RelatedToNo" });

            // Separate single-column index for lookups by set id.
            migrationBuilder.CreateIndex(
                name: "IdxIntegrationLog_RelatedSetId",
                table: "IntegrationLog",
                column: "RelatedSetId");
        }
    }
}
