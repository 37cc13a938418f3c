/*
 * Adds the GelenAramalar table and four single-column indexes to a SQL Server database through raw
 * SQL that runs in the EF Core migration Up step, and skips creation when a table of that name
 * already exists.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Galvotec.Pos.Data;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261023213801_GelenArama_IncomingCalls")]
    public partial class GelenArama_IncomingCalls : Migration
    {
        public GelenArama_IncomingCalls()
        {
        }

        /// <summary>
        /// Down drops the table again when this migration is rolled back.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The sys.tables check matches on name alone, in any schema, and guards the whole
            // block: if the table already exists, its columns are not compared and none of the
            // indexes are created. Rows inserted without Durum get 0.
            migrationBuilder.Sql("""
                IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'GelenAramalar')
                BEGIN
                    CREATE TABLE GelenAramalar (
                        Id INT IDENTITY(1,1) PRIMARY KEY,
                        SubeId INT NOT NULL,
                        TelefonNumarasi NVARCHAR(50) NOT NULL,
                        AramaNo NVARCHAR(50) NULL,
                        LogDosyaAdi NVARCHAR(200) NULL,
                        MusteriAdi NVARCHAR(200) NULL,
                        AramaTarihi DATETIME2 NOT NULL,
                        Durum INT NOT NULL DEFAULT 0,
                        Notlar NVARCHAR(500) NULL
                    );
                    CREATE INDEX IX_GelenAramalar_SubeId ON GelenAramalar(SubeId);
                    CREATE INDEX IX_GelenAramalar_TelefonNumarasi ON GelenAramalar(TelefonNumarasi);
                    CREATE INDEX IX_GelenAramalar_AramaTarihi ON GelenAramalar(AramaTarihi);
                    CREATE INDEX IX_GelenAramalar_Durum ON GelenAramalar(Durum);
                END
                """);
        }
    }
}
