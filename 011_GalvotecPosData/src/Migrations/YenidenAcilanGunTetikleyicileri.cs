/*
 * Replaces four SQL Server triggers that guard business days and the orders, order lines and
 * payments recorded under them. Up lets a BusinessDays row be updated and blocks only its
 * deletion. It also blocks changes to a day's rows only when that day has a BusinessDays row and
 * falls before the current business date. Down restores triggers that block BusinessDays updates
 * and deletes, and any change to a day with a BusinessDays row.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261105150000_YenidenAcilanGunTetikleyicileri")]
    public partial class YenidenAcilanGunTetikleyicileri : Migration
    {
        /// <summary>
        /// Each script first drops all four triggers with IF EXISTS, so it runs whichever of them
        /// currently exist.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // @today is the server time moved back by BusinessDayStartHour (0 when Settings has no
            // row), then cut to a date. With start hour 6 at 03:00 on the 10th it is the 9th, so
            // the 9th stays editable while a recorded 8th throws 51003. Orders also checks deleted
            // rows, so moving an order off such a day fails, and lines and payments are checked
            // through their order's date. GO splits the batches because CREATE TRIGGER must start
            // one.
            migrationBuilder.Sql(@"DROP TRIGGER IF EXISTS [dbo].[trg_BusinessDays_Immutable];
DROP TRIGGER IF EXISTS [dbo].[trg_Orders_ClosedDay];
DROP TRIGGER IF EXISTS [dbo].[trg_OrderLines_ClosedDay];
DROP TRIGGER IF EXISTS [dbo].[trg_Payments_ClosedDay];
GO
CREATE TRIGGER [dbo].[trg_BusinessDays_Immutable] ON [dbo].[BusinessDays] INSTEAD OF DELETE AS
BEGIN
    SET NOCOUNT ON;
    THROW 51000, N'GALVOTEC: Kapatılmış iş günü silinemez.', 1;
END
GO
CREATE TRIGGER [dbo].[trg_Orders_ClosedDay] ON [dbo].[Orders] AFTER INSERT, UPDATE AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @today date = CAST(DATEADD(hour, -ISNULL((SELECT TOP 1 BusinessDayStartHour FROM [dbo].[Settings]), 0), SYSDATETIME()) AS date);
    IF EXISTS (SELECT 1 FROM inserted i JOIN [dbo].[BusinessDays] b ON b.[Date] = i.[BusinessDate] WHERE b.[Date] < @today)
       OR EXISTS (SELECT 1 FROM deleted d JOIN [dbo].[BusinessDays] b ON b.[Date] = d.[BusinessDate] WHERE b.[Date] < @today)
        THROW 51003, N'GALVOTEC: Kapatılmış iş gününe ait adisyon değiştirilemez.', 1;
END
GO
CREATE TRIGGER [dbo].[trg_OrderLines_ClosedDay] ON [dbo].[OrderLines] AFTER INSERT, UPDATE AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @today date = CAST(DATEADD(hour, -ISNULL((SELECT TOP 1 BusinessDayStartHour FROM [dbo].[Settings]), 0), SYSDATETIME()) AS date);
    IF EXISTS (SELECT 1 FROM inserted i JOIN [dbo].[Orders] o ON o.[Id] = i.[OrderId] JOIN [dbo].[BusinessDays] b ON b.[Date] = o.[BusinessDate] WHERE b.[Date] < @today)
        THROW 51003, N'GALVOTEC: Kapatılmış iş gününe ait adisyon satırı değiştirilemez.', 1;
END
GO
CREATE TRIGGER [dbo].[trg_Payments_ClosedDay] ON [dbo].[Payments] AFTER INSERT, UPDATE AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @today date = CAST(DATEADD(hour, -ISNULL((SELECT TOP 1 BusinessDayStartHour FROM [dbo].[Settings]), 0), SYSDATETIME()) AS date);
    IF EXISTS (SELECT 1 FROM inserted i JOIN [dbo].[Orders] o ON o.[Id] = i.[OrderId] JOIN [dbo].[BusinessDays] b ON b.[Date] = o.[BusinessDate] WHERE b.[Date] < @today)
        THROW 51003, N'GALVOTEC: Kapatılmış iş gününe ait ödeme değiştirilemez.', 1;
END");
        }

        /// <summary>
        /// Here no date is compared. Any insert or update touching a business date that has a
        /// BusinessDays row throws, whatever that date is, and BusinessDays rows can be neither
        /// updated nor deleted.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Bir önceki sürümdeki tetikleyiciler (yeniden açılan gün ayrımı olmadan)
            migrationBuilder.Sql(@"DROP TRIGGER IF EXISTS [dbo].[trg_BusinessDays_Immutable];
DROP TRIGGER IF EXISTS [dbo].[trg_Orders_ClosedDay];
DROP TRIGGER IF EXISTS [dbo].[trg_OrderLines_ClosedDay];
DROP TRIGGER IF EXISTS [dbo].[trg_Payments_ClosedDay];
GO
CREATE TRIGGER [dbo].[trg_BusinessDays_Immutable] ON [dbo].[BusinessDays] INSTEAD OF UPDATE, DELETE AS
BEGIN
    SET NOCOUNT ON;
    THROW 51000, N'GALVOTEC: Kapatılmış iş günü değiştirilemez ya da silinemez.', 1;
END
GO
CREATE TRIGGER [dbo].[trg_Orders_ClosedDay] ON [dbo].[Orders] AFTER INSERT, UPDATE AS
BEGIN
    SET NOCOUNT ON;
    IF EXISTS (SELECT 1 FROM inserted i JOIN [dbo].[BusinessDays] b ON b.[Date] = i.[BusinessDate])
       OR EXISTS (SELECT 1 FROM deleted d JOIN [dbo].[BusinessDays] b ON b.[Date] = d.[BusinessDate])
        THROW 51003, N'GALVOTEC: Kapatılmış iş gününe ait adisyon değiştirilemez.', 1;
END
GO
CREATE TRIGGER [dbo].[trg_OrderLines_ClosedDay] ON [dbo].[OrderLines] AFTER INSERT, UPDATE AS
BEGIN
    SET NOCOUNT ON;
    IF EXISTS (SELECT 1 FROM inserted i JOIN [dbo].[Orders] o ON o.[Id] = i.[OrderId] JOIN [dbo].[BusinessDays] b ON b.[Date] = o.[BusinessDate])
        THROW 51003, N'GALVOTEC: Kapatılmış iş gününe ait adisyon satırı değiştirilemez.', 1;
END
GO
CREATE TRIGGER [dbo].[trg_Payments_ClosedDay] ON [dbo].[Payments] AFTER INSERT, UPDATE AS
BEGIN
    SET NOCOUNT ON;
    IF EXISTS (SELECT 1 FROM inserted i JOIN [dbo].[Orders] o ON o.[Id] = i.[OrderId] JOIN [dbo].[BusinessDays] b ON b.[Date] = o.[BusinessDate])
        THROW 51003, N'GALVOTEC: Kapatılmış iş gününe ait ödeme değiştirilemez.', 1;
END");
        }
    }
}
