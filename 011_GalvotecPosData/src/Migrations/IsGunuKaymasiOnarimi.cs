/*
 * Moves recently misdated rows back to the business day in which they actually happened, through
 * one T-SQL batch run by Up. Each affected table gets the same test. The row's own timestamp is
 * shifted to the server's current UTC offset and back by the business-day start hour. If the date
 * that gives is earlier than the stored BusinessDate, the row moves to it. Orders are staged in a
 * table variable and renumbered before anything is written. This keeps the unique
 * business-date/order-number index intact, and the updates that run later see the final values.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Galvotec.Pos.Data;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261113200000_IsGunuKaymasiOnarimi")]
    public partial class IsGunuKaymasiOnarimi : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // 1.1.39 "iş günü kayması" onarımı: bir akşamın kayıtları ertesi iş gününe taşınmıştı.
            // Yalnız son 14 gündeki ve bir önceki günü kapanmış (BusinessDays'te kaydı olan) satırları, açılış zamanı - İş Günü Başlangıç Saati'ne göre geri alır.
            // Saf geriye düzeltme: BusinessDays'e DOKUNMAZ; Z no'ları değişmez.
            // Güncellemeler kapanmış-gün trigger'larını geçmesin diye geçici DISABLE/ENABLE TRIGGER.
            migrationBuilder.Sql(@"SET NOCOUNT ON;
SET XACT_ABORT ON;
DECLARE @h int = ISNULL((SELECT TOP 1 [BusinessDayStartHour] FROM [dbo].[Settings]), 0);
DECLARE @off int = DATEPART(TZOFFSET, SYSDATETIMEOFFSET());
DECLARE @floor date = DATEADD(day, -14, CAST(DATEADD(hour, -@h, SYSDATETIME()) AS date));
DECLARE @now datetimeoffset = SYSDATETIMEOFFSET();

-- 1.1.40 (Örnek Kafe 13.11): taşınan adisyon hedef günde aynı numaralı bir adisyonla çakışırsa (erken kapanan günün kendi adisyonları kalır)
-- IX_Orders_BusinessDate_OrderNo bozulmasın diye yalnız çakışan taşınanlar o günün en büyük numarasından sonra açılış sırasıyla numaralanır.
DECLARE @mv TABLE ([Id] uniqueidentifier PRIMARY KEY, [D] date, [No] int, [OpenedAt] datetimeoffset);
INSERT @mv SELECT o.[Id], x.[D], o.[OrderNo], o.[OpenedAt]
FROM [dbo].[Orders] o
CROSS APPLY (SELECT CAST(DATEADD(hour, -@h, SWITCHOFFSET(o.[OpenedAt], @off)) AS date) AS [D]) x
WHERE o.[BusinessDate] >= @floor AND o.[BusinessDate] > x.[D]
  AND EXISTS (SELECT 1 FROM [dbo].[BusinessDays] b WHERE b.[Date] = DATEADD(day, -1, o.[BusinessDate]));
DECLARE @rn TABLE ([Id] uniqueidentifier PRIMARY KEY, [NewNo] int);
WITH c AS (
  SELECT m.[Id], m.[D], ROW_NUMBER() OVER (PARTITION BY m.[D] ORDER BY m.[OpenedAt], m.[Id]) AS [Rn] FROM @mv m
  WHERE EXISTS (SELECT 1 FROM [dbo].[Orders] s WHERE s.[BusinessDate] = m.[D] AND s.[OrderNo] = m.[No] AND NOT EXISTS (SELECT 1 FROM @mv z WHERE z.[Id] = s.[Id]))
     OR EXISTS (SELECT 1 FROM @mv z WHERE z.[D] = m.[D] AND z.[No] = m.[No] AND (z.[OpenedAt] < m.[OpenedAt] OR (z.[OpenedAt] = m.[OpenedAt] AND z.[Id] < m.[Id]))))
INSERT @rn SELECT c.[Id], mx.[Mx] + c.[Rn] FROM c
CROSS APPLY (SELECT MAX(u.[N]) AS [Mx] FROM (
    SELECT s.[OrderNo] AS [N] FROM [dbo].[Orders] s WHERE s.[BusinessDate] = c.[D] AND NOT EXISTS (SELECT 1 FROM @mv z WHERE z.[Id] = s.[Id])
    UNION ALL SELECT z.[No] FROM @mv z WHERE z.[D] = c.[D]) u) mx;
UPDATE m SET m.[No] = r.[NewNo] FROM @mv m JOIN @rn r ON r.[Id] = m.[Id];

DISABLE TRIGGER [dbo].[trg_Orders_ClosedDay] ON [dbo].[Orders];
UPDATE o SET o.[BusinessDate] = m.[D], o.[OrderNo] = m.[No], o.[UpdatedAt] = @now
FROM [dbo].[Orders] o JOIN @mv m ON m.[Id] = o.[Id];
ENABLE TRIGGER [dbo].[trg_Orders_ClosedDay] ON [dbo].[Orders];

DISABLE TRIGGER [dbo].[trg_CashRegisterSessions_Closed] ON [dbo].[CashRegisterSessions];
UPDATE s SET s.[BusinessDate] = x.[D]
FROM [dbo].[CashRegisterSessions] s
CROSS APPLY (SELECT CAST(DATEADD(hour, -@h, SWITCHOFFSET(s.[OpenedAt], @off)) AS date) AS [D]) x
WHERE s.[BusinessDate] >= @floor AND s.[BusinessDate] > x.[D]
  AND EXISTS (SELECT 1 FROM [dbo].[BusinessDays] b WHERE b.[Date] = DATEADD(day, -1, s.[BusinessDate]));
ENABLE TRIGGER [dbo].[trg_CashRegisterSessions_Closed] ON [dbo].[CashRegisterSessions];

DISABLE TRIGGER [dbo].[trg_FiscalReports_Immutable] ON [dbo].[FiscalReports];
UPDATE r SET r.[BusinessDate] = x.[D]
FROM [dbo].[FiscalReports] r
CROSS APPLY (SELECT CAST(DATEADD(hour, -@h, SWITCHOFFSET(r.[TakenAt], @off)) AS date) AS [D]) x
WHERE r.[BusinessDate] >= @floor AND r.[BusinessDate] > x.[D]
  AND EXISTS (SELECT 1 FROM [dbo].[BusinessDays] b WHERE b.[Date] = DATEADD(day, -1, r.[BusinessDate]));
ENABLE TRIGGER [dbo].[trg_FiscalReports_Immutable] ON [dbo].[FiscalReports];

UPDATE c SET c.[BusinessDate] = x.[D]
FROM [dbo].[FiscalCancellations] c
CROSS APPLY (SELECT CAST(DATEADD(hour, -@h, SWITCHOFFSET(c.[At], @off)) AS date) AS [D]) x
WHERE c.[BusinessDate] >= @floor AND c.[BusinessDate] > x.[D]
  AND EXISTS (SELECT 1 FROM [dbo].[BusinessDays] b WHERE b.[Date] = DATEADD(day, -1, c.[BusinessDate]));

UPDATE t SET t.[BusinessDate] = x.[D]
FROM [dbo].[LoyaltyCounterTopUps] t
CROSS APPLY (SELECT CAST(DATEADD(hour, -@h, SWITCHOFFSET(t.[CreatedAt], @off)) AS date) AS [D]) x
WHERE t.[BusinessDate] >= @floor AND t.[BusinessDate] > x.[D]
  AND EXISTS (SELECT 1 FROM [dbo].[BusinessDays] b WHERE b.[Date] = DATEADD(day, -1, t.[BusinessDate]));

UPDATE f SET f.[BusinessDate] = CASE WHEN f.[BusinessDate] >= @floor AND f.[BusinessDate] > x.[D]
                                      AND EXISTS (SELECT 1 FROM [dbo].[BusinessDays] b WHERE b.[Date] = DATEADD(day, -1, f.[BusinessDate])) THEN x.[D] ELSE f.[BusinessDate] END,
             f.[SaleBusinessDate] = o.[BusinessDate]
FROM [dbo].[FiscalReturns] f
JOIN [dbo].[Orders] o ON o.[Id] = f.[OrderId]
CROSS APPLY (SELECT CAST(DATEADD(hour, -@h, SWITCHOFFSET(f.[At], @off)) AS date) AS [D]) x
WHERE (f.[BusinessDate] >= @floor AND f.[BusinessDate] > x.[D]
       AND EXISTS (SELECT 1 FROM [dbo].[BusinessDays] b WHERE b.[Date] = DATEADD(day, -1, f.[BusinessDate])))
   OR f.[SaleBusinessDate] <> o.[BusinessDate];");
        }

        /// <summary>
        /// The body is empty, so rolling this migration back only removes its history entry; the
        /// moved dates and renumbered orders stay as they are.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Geri alınamaz.
        }
    }
}
