/*
 * Holds T-SQL text that makes the database refuse edits and deletes on audit, order, payment,
 * cash, fiscal report and inventory tables. It also holds scripts that drop or redefine those
 * triggers, a repair of shifted business dates and a permission upgrade for stock features. The
 * drop scripts are built from the name arrays, so each array has to list exactly the triggers its
 * create script makes. GO lines are client batch separators, not T-SQL, so texts containing them
 * have to be split before they run, because CREATE TRIGGER must start its own batch.
 */
namespace Galvotec.Pos.Data.Migrations
{
    /// <summary>
    /// Every member is either constant text or text built on each read; nothing here runs any SQL.
    /// </summary>
    internal static class SecuritySql
    {
        /// <summary>
        /// Lists the twelve triggers created by CreateImmutabilityTriggers, in the same order.
        /// DropImmutabilityTriggers turns each name into a DROP, so a trigger added to that script
        /// but not to this list would survive the drop. trg_FiscalReports_Immutable is not listed
        /// here and has its own drop constant.
        /// </summary>
        public static readonly string[] TriggerNames =
        {
            "trg_AuditLogs_Immutable", "trg_BusinessDays_Immutable",
            "trg_Orders_NoDelete", "trg_OrderLines_NoDelete", "trg_OrderLineModifiers_NoDelete", "trg_Payments_NoDelete",
            "trg_CashMovements_Immutable", "trg_CashCountLines_Immutable",
            "trg_Orders_ClosedDay", "trg_OrderLines_ClosedDay", "trg_Payments_ClosedDay",
            "trg_CashRegisterSessions_Closed"
        };

        /// <summary>
        /// Lists the four triggers made by CreateInventoryTriggers; DropInventoryTriggers uses this
        /// list in the same way.
        /// </summary>
        public static readonly string[] InventoryTriggerNames =
        {
            "trg_StockMovements_Immutable", "trg_StockDocuments_NoDelete",
            "trg_StockDocumentLines_Locked", "trg_MenuPackageImports_Immutable"
        };

        /// <summary>
        /// The INSTEAD OF triggers that only THROW turn UPDATE and DELETE into errors while inserts
        /// still pass, so those tables become append-only; orders, lines, modifiers and payments
        /// lose only DELETE. The ClosedDay triggers treat every date present in BusinessDays as
        /// closed. An order insert or update fails with 51003 when the new or the old BusinessDate
        /// is there, and lines and payments fail when their parent order's date is there. The
        /// session trigger rejects any update to a row whose prior Status is 2.
        /// </summary>
        public const string CreateImmutabilityTriggers = @"CREATE TRIGGER [dbo].[trg_AuditLogs_Immutable] ON [dbo].[AuditLogs] INSTEAD OF UPDATE, DELETE AS
BEGIN
    SET NOCOUNT ON;
    THROW 51000, N'GALVOTEC: Denetim kaydı değiştirilemez ya da silinemez.', 1;
END
GO
CREATE TRIGGER [dbo].[trg_BusinessDays_Immutable] ON [dbo].[BusinessDays] INSTEAD OF UPDATE, DELETE AS
BEGIN
    SET NOCOUNT ON;
    THROW 51000, N'GALVOTEC: Kapatılmış iş günü değiştirilemez ya da silinemez.', 1;
END
GO
CREATE TRIGGER [dbo].[trg_Orders_NoDelete] ON [dbo].[Orders] INSTEAD OF DELETE AS
BEGIN
    SET NOCOUNT ON;
    THROW 51000, N'GALVOTEC: Adisyon silinemez; yalnız yetkili ve sebepli iptal yapılabilir.', 1;
END
GO
CREATE TRIGGER [dbo].[trg_OrderLines_NoDelete] ON [dbo].[OrderLines] INSTEAD OF DELETE AS
BEGIN
    SET NOCOUNT ON;
    THROW 51000, N'GALVOTEC: Adisyon satırı silinemez.', 1;
END
GO
CREATE TRIGGER [dbo].[trg_OrderLineModifiers_NoDelete] ON [dbo].[OrderLineModifiers] INSTEAD OF DELETE AS
BEGIN
    SET NOCOUNT ON;
    THROW 51000, N'GALVOTEC: Adisyon satırı seçeneği silinemez.', 1;
END
GO
CREATE TRIGGER [dbo].[trg_Payments_NoDelete] ON [dbo].[Payments] INSTEAD OF DELETE AS
BEGIN
    SET NOCOUNT ON;
    THROW 51000, N'GALVOTEC: Ödeme silinemez; yalnız yetkili ve sebepli iptal yapılabilir.', 1;
END
GO
CREATE TRIGGER [dbo].[trg_CashMovements_Immutable] ON [dbo].[CashMovements] INSTEAD OF UPDATE, DELETE AS
BEGIN
    SET NOCOUNT ON;
    THROW 51000, N'GALVOTEC: Kasa hareketi değiştirilemez.', 1;
END
GO
CREATE TRIGGER [dbo].[trg_CashCountLines_Immutable] ON [dbo].[CashCountLines] INSTEAD OF UPDATE, DELETE AS
BEGIN
    SET NOCOUNT ON;
    THROW 51000, N'GALVOTEC: Kasa sayımı değiştirilemez.', 1;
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
END
GO
CREATE TRIGGER [dbo].[trg_CashRegisterSessions_Closed] ON [dbo].[CashRegisterSessions] AFTER UPDATE AS
BEGIN
    SET NOCOUNT ON;
    IF EXISTS (SELECT 1 FROM deleted d WHERE d.[Status] = 2)
        THROW 51004, N'GALVOTEC: Kapanmış kasa oturumu değiştirilemez.', 1;
END";

        public const string RecreateClosedDayTriggersV2 = @"DROP TRIGGER IF EXISTS [dbo].[trg_BusinessDays_Immutable];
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
END";

        /// <summary>
        /// Drops the same four triggers and recreates them exactly as CreateImmutabilityTriggers
        /// defines them. Run after RecreateClosedDayTriggersV2, it brings back the rule that any
        /// date in BusinessDays blocks writes and that BusinessDays rows cannot be updated.
        /// </summary>
        public const string RecreateClosedDayTriggersV1 = @"DROP TRIGGER IF EXISTS [dbo].[trg_BusinessDays_Immutable];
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
END";

        public const string RepairShiftedBusinessDates = @"SET NOCOUNT ON;
SET XACT_ABORT ON;
DECLARE @h int = ISNULL((SELECT TOP 1 [BusinessDayStartHour] FROM [dbo].[Settings]), 0);
DECLARE @off int = DATEPART(TZOFFSET, SYSDATETIMEOFFSET());
DECLARE @floor date = DATEADD(day, -14, CAST(DATEADD(hour, -@h, SYSDATETIME()) AS date));
DECLARE @now datetimeoffset = SYSDATETIMEOFFSET();

-- 1.1.40 (Marlo 13.11): taşınan adisyon hedef günde aynı numaralı bir adisyonla çakışırsa (erken kapanan günün kendi adisyonları kalır)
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
   OR f.[SaleBusinessDate] <> o.[BusinessDate];";

        /// <summary>
        /// Makes FiscalReports append-only like the other immutable tables.
        /// RepairShiftedBusinessDates disables this trigger by name around its FiscalReports
        /// update, so the trigger has to exist while that script runs.
        /// </summary>
        public const string CreateFiscalReportsTrigger = @"CREATE TRIGGER [dbo].[trg_FiscalReports_Immutable] ON [dbo].[FiscalReports] INSTEAD OF UPDATE, DELETE AS
BEGIN
    SET NOCOUNT ON;
    THROW 51000, N'GALVOTEC: ÖKC rapor kaydı değiştirilemez ya da silinemez.', 1;
END";

        /// <summary>
        /// Removes only the fiscal report trigger; IF EXISTS lets it run even when that trigger is
        /// absent.
        /// </summary>
        public const string DropFiscalReportsTrigger = "DROP TRIGGER IF EXISTS [dbo].[trg_FiscalReports_Immutable];";

        /// <summary>
        /// Stock movements and menu package imports accept inserts only, and stock documents cannot
        /// be deleted. The line trigger runs after an update or delete. It fails the statement when
        /// any affected line belongs to a document whose Status is not 1, so only lines of
        /// documents at status 1 can change.
        /// </summary>
        public const string CreateInventoryTriggers = @"CREATE TRIGGER [dbo].[trg_StockMovements_Immutable] ON [dbo].[StockMovements] INSTEAD OF UPDATE, DELETE AS
BEGIN
    SET NOCOUNT ON;
    THROW 51000, N'GALVOTEC: Stok hareketi değiştirilemez ya da silinemez; düzeltme ters kayıtla yapılır.', 1;
END
GO
CREATE TRIGGER [dbo].[trg_StockDocuments_NoDelete] ON [dbo].[StockDocuments] INSTEAD OF DELETE AS
BEGIN
    SET NOCOUNT ON;
    THROW 51000, N'GALVOTEC: Stok belgesi silinemez; geri alma belgesi kullanılır.', 1;
END
GO
CREATE TRIGGER [dbo].[trg_StockDocumentLines_Locked] ON [dbo].[StockDocumentLines] AFTER UPDATE, DELETE AS
BEGIN
    SET NOCOUNT ON;
    IF EXISTS (SELECT 1 FROM deleted d JOIN [dbo].[StockDocuments] s ON s.[Id] = d.[DocumentId] WHERE s.[Status] <> 1)
        THROW 51000, N'GALVOTEC: İşlenmiş stok belgesinin satırı değiştirilemez.', 1;
END
GO
CREATE TRIGGER [dbo].[trg_MenuPackageImports_Immutable] ON [dbo].[MenuPackageImports] INSTEAD OF UPDATE, DELETE AS
BEGIN
    SET NOCOUNT ON;
    THROW 51000, N'GALVOTEC: Menü paketi kaydı değiştirilemez.', 1;
END";

        /// <summary>
        /// Builds one DROP TRIGGER IF EXISTS per inventory trigger, each in its own GO batch, so it
        /// succeeds whichever of those triggers exist. The text is rebuilt on every read.
        /// </summary>
        public static string DropInventoryTriggers => string.Join("\nGO\n",
            Array.ConvertAll(InventoryTriggerNames, n => $"DROP TRIGGER IF EXISTS [dbo].[{n}];"));

        /// <summary>
        /// Built the same way from TriggerNames, so this drop leaves the fiscal report and
        /// inventory triggers in place.
        /// </summary>
        public static string DropImmutabilityTriggers => string.Join("\nGO\n",
            Array.ConvertAll(TriggerNames, n => $"DROP TRIGGER IF EXISTS [dbo].[{n}];"));

        /// <summary>
        /// Appends stock permission names to comma-separated permission and approval lists. The
        /// CHARINDEX guard makes a rerun harmless, because a row that already contains StockView,
        /// or StockApproveCount for Settings, is skipped. System roles get all five names, while
        /// the non-system role named Kasiyer gets only StockView and StockCount. A NULL list is
        /// also skipped, since CHARINDEX on NULL yields NULL and the WHERE is not true.
        /// </summary>
        public const string UpgradeRolesForInventory = @"UPDATE [dbo].[Roles] SET [Permissions] = [Permissions] + N',StockView,StockManage,StockCount,StockApproveCount,BranchManage'
WHERE [IsSystem] = 1 AND CHARINDEX(N'StockView', [Permissions]) = 0;
UPDATE [dbo].[Roles] SET [Permissions] = [Permissions] + N',StockView,StockCount'
WHERE [IsSystem] = 0 AND [Name] = N'Kasiyer' AND CHARINDEX(N'StockView', [Permissions]) = 0;
UPDATE [dbo].[Settings] SET [ApprovalRequired] = [ApprovalRequired] + N',StockApproveCount'
WHERE CHARINDEX(N'StockApproveCount', [ApprovalRequired]) = 0;";
    }
}
