/*
 * Decides whether a migration's operations would break an older application version still running
 * against the upgraded database. Each problem is returned as a readable message. The
 * operation-list overload does the classification. The id overload loads one migration's Up
 * operations from EF's migrations assembly. IncompatibilitiesBetween walks
 * RestoreSafety.KnownMigrations from one id to another and prefixes each message with the
 * migration id. Raw SQL passes only when it exactly matches one of the approved scripts in
 * TriggerOnlySql.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace Galvotec.Pos.Data;

/// <summary>
/// Migration'ların eski sürümle açılan veritabanında uyumsuzluk yaratacak işlemlerini listeler.
/// </summary>
public static class MigrationCompatibility
{
    /// <summary>
    /// Returns an empty list when every operation is compatible. Messages keep the input order,
    /// with one entry per offending operation.
    /// </summary>
    public static IReadOnlyList<string> Incompatibilities(IReadOnlyList<MigrationOperation> operations)
    {
        // Tables created in this same list count as new. Their keys look like "dbo.Orders" and are
        // compared case-insensitively.
        var createdTables = operations.OfType<CreateTableOperation>()
            .Select(t => Key(t.Schema, t.Name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Added columns are keyed as "schema.table.column", e.g. "dbo.Orders.Note".
        var addedColumns = operations.OfType<AddColumnOperation>()
            .Select(c => Key(c.Schema, c.Table) + "." + c.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var problems = new List<string>();
        foreach (var operation in operations)
        {
            // Arm order matters: each guarded arm that yields null must come before the unguarded
            // arm of the same type. A NOT NULL column without a default, default SQL or computed
            // SQL is reported, because an older version's inserts omit it. Unique indexes and
            // foreign keys are accepted only on new tables or new columns. Any unlisted operation
            // type is reported by its class name minus "Operation", e.g. DropColumnOperation
            // becomes "DropColumn".
            string? problem = operation switch
            {
                AddColumnOperation column when column.IsNullable || column.DefaultValue != null
                    || column.DefaultValueSql != null || column.ComputedColumnSql != null => null,
                AddColumnOperation column => column.Table + "." + column.Name + " boş olamaz ve varsayılanı yok (eski sürümün eklemeleri düşer)",
                CreateTableOperation => null,
                EnsureSchemaOperation => null,
                CreateIndexOperation index when !index.IsUnique || OnNewColumns(index.Schema, index.Table, index.Columns) => null,
                CreateIndexOperation index => index.Table + " üzerinde var olan sütunlara benzersiz dizin " + index.Name,
                AddForeignKeyOperation foreignKey when OnNewColumns(foreignKey.Schema, foreignKey.Table, foreignKey.Columns) => null,
                AddForeignKeyOperation foreignKey => foreignKey.Table + " üzerinde var olan sütunlara yabancı anahtar " + foreignKey.Name,
                SqlOperation raw when TriggerOnlySql.Contains(raw.Sql) => null,
                SqlOperation => "ham SQL",
                _ => operation.GetType().Name.Replace("Operation", "", StringComparison.Ordinal)
            };
            // A null result means the operation was accepted.
            if (problem != null)
                problems.Add(problem);
        }
        return problems;

        // True when the whole table is created in this list, or when every listed column is added
        // in it. An empty column list also passes, because All is true on an empty sequence.
        // Example: a unique index on dbo.Orders(Code) passes only if dbo.Orders.Code is among
        // addedColumns.
        bool OnNewColumns(string? schema, string table, IEnumerable<string> columns) =>
            createdTables.Contains(Key(schema, table))
            || columns.All(c => addedColumns.Contains(Key(schema, table) + "." + c));
    }

    /// <summary>
    /// A null schema is treated as dbo, so operations with and without an explicit dbo schema
    /// produce the same key.
    /// </summary>
    private static string Key(string? schema, string name) => (schema ?? "dbo") + "." + name;

    /// <summary>
    /// The context exists only to reach EF services. The calls below read migration types from the
    /// assembly and the provider name from the options; none of them queries the database.
    /// </summary>
    public static IReadOnlyList<string> Incompatibilities(string migrationId)
    {
        using var db = new PosDbContext(new DbContextOptionsBuilder<PosDbContext>()
            .UseSqlServer("Server=.;Database=Kod16Pos;Trusted_Connection=True")
            .Options);
        var migrations = db.GetService<IMigrationsAssembly>();
        // An unknown id yields a one-item problem list instead of an exception, so callers always
        // see it as incompatible.
        if (!migrations.Migrations.TryGetValue(migrationId, out var migrationType))
            return ["bilinmeyen migration " + migrationId];
        // Only UpOperations are checked; Down operations play no part.
        return Incompatibilities(migrations.CreateMigration(migrationType, db.Database.ProviderName!).UpOperations);
    }

    /// <summary>
    /// Returns null when either id is null, is missing from KnownMigrations, or when after comes
    /// before before. Equal ids give an empty list. Example: with known [A,B,C,D], before B (index
    /// 1) and after D (index 3), Skip(2).Take(2) checks C and D. Each message is prefixed as "C:
    /// …".
    /// </summary>
    public static IReadOnlyList<string>? IncompatibilitiesBetween(string? before, string? after)
    {
        var known = RestoreSafety.KnownMigrations;
        if (before == null || after == null)
            return null;
        // IndexOf uses exact, case-sensitive matching and takes the first occurrence.
        var from = known.ToList().IndexOf(before);
        var to = known.ToList().IndexOf(after);
        if (from < 0 || to < 0 || to < from)
            return null;
        // The before migration itself is skipped because it is already applied; after is included.
        return known.Skip(from + 1).Take(to - from)
            .SelectMany(id => Incompatibilities(id).Select(r => id + ": " + r))
            .ToList();
    }

    /// <summary>
    /// Matching is ordinal and exact, so any change in whitespace, line endings or text makes the
    /// operation count as "ham SQL". The first script drops and recreates the trigger that blocks
    /// deletes on BusinessDays, plus closed-day triggers on Orders, OrderLines and Payments. The
    /// second moves records from the last 14 days back to the date derived from their own
    /// timestamp, but only where the stored date is later and the previous day exists in
    /// BusinessDays. Moved orders that clash on number are renumbered after that day's maximum, and
    /// the related triggers are disabled around each update.
    /// </summary>
    internal static readonly IReadOnlySet<string> TriggerOnlySql = new HashSet<string>(StringComparer.Ordinal)
    {
        "DROP TRIGGER IF EXISTS [dbo].[trg_BusinessDays_Immutable];\n" +
        "DROP TRIGGER IF EXISTS [dbo].[trg_Orders_ClosedDay];\n" +
        "DROP TRIGGER IF EXISTS [dbo].[trg_OrderLines_ClosedDay];\n" +
        "DROP TRIGGER IF EXISTS [dbo].[trg_Payments_ClosedDay];\n" +
        "GO\n" +
        "CREATE TRIGGER [dbo].[trg_BusinessDays_Immutable] ON [dbo].[BusinessDays] INSTEAD OF DELETE AS\n" +
        "BEGIN\n" +
        "    SET NOCOUNT ON;\n" +
        "    THROW 51000, N'GALVOTEC: Kapatılmış iş günü silinemez.', 1;\n" +
        "END\n" +
        "GO\n" +
        "CREATE TRIGGER [dbo].[trg_Orders_ClosedDay] ON [dbo].[Orders] AFTER INSERT, UPDATE AS\n" +
        "BEGIN\n" +
        "    SET NOCOUNT ON;\n" +
        "    DECLARE @today date = CAST(DATEADD(hour, -ISNULL((SELECT TOP 1 BusinessDayStartHour FROM [dbo].[Settings]), 0), SYSDATETIME()) AS date);\n" +
        "    IF EXISTS (SELECT 1 FROM inserted i JOIN [dbo].[BusinessDays] b ON b.[Date] = i.[BusinessDate] WHERE b.[Date] < @today)\n" +
        "       OR EXISTS (SELECT 1 FROM deleted d JOIN [dbo].[BusinessDays] b ON b.[Date] = d.[BusinessDate] WHERE b.[Date] < @today)\n" +
        "        THROW 51003, N'GALVOTEC: Kapatılmış iş gününe ait adisyon değiştirilemez.', 1;\n" +
        "END\n" +
        "GO\n" +
        "CREATE TRIGGER [dbo].[trg_OrderLines_ClosedDay] ON [dbo].[OrderLines] AFTER INSERT, UPDATE AS\n" +
        "BEGIN\n" +
        "    SET NOCOUNT ON;\n" +
        "    DECLARE @today date = CAST(DATEADD(hour, -ISNULL((SELECT TOP 1 BusinessDayStartHour FROM [dbo].[Settings]), 0), SYSDATETIME()) AS date);\n" +
        "    IF EXISTS (SELECT 1 FROM inserted i JOIN [dbo].[Orders] o ON o.[Id] = i.[OrderId] JOIN [dbo].[BusinessDays] b ON b.[Date] = o.[BusinessDate] WHERE b.[Date] < @today)\n" +
        "        THROW 51003, N'GALVOTEC: Kapatılmış iş gününe ait adisyon satırı değiştirilemez.', 1;\n" +
        "END\n" +
        "GO\n" +
        "CREATE TRIGGER [dbo].[trg_Payments_ClosedDay] ON [dbo].[Payments] AFTER INSERT, UPDATE AS\n" +
        "BEGIN\n" +
        "    SET NOCOUNT ON;\n" +
        "    DECLARE @today date = CAST(DATEADD(hour, -ISNULL((SELECT TOP 1 BusinessDayStartHour FROM [dbo].[Settings]), 0), SYSDATETIME()) AS date);\n" +
        "    IF EXISTS (SELECT 1 FROM inserted i JOIN [dbo].[Orders] o ON o.[Id] = i.[OrderId] JOIN [dbo].[BusinessDays] b ON b.[Date] = o.[BusinessDate] WHERE b.[Date] < @today)\n" +
        "        THROW 51003, N'GALVOTEC: Kapatılmış iş gününe ait ödeme değiştirilemez.', 1;\n" +
        "END",

        "SET NOCOUNT ON;\n" +
        "SET XACT_ABORT ON;\n" +
        "DECLARE @h int = ISNULL((SELECT TOP 1 [BusinessDayStartHour] FROM [dbo].[Settings]), 0);\n" +
        "DECLARE @off int = DATEPART(TZOFFSET, SYSDATETIMEOFFSET());\n" +
        "DECLARE @floor date = DATEADD(day, -14, CAST(DATEADD(hour, -@h, SYSDATETIME()) AS date));\n" +
        "DECLARE @now datetimeoffset = SYSDATETIMEOFFSET();\n" +
        "\n" +
        "-- 1.1.40 (Koza 13.11): taşınan adisyon hedef günde aynı numaralı bir adisyonla çakışırsa (erken kapanan günün kendi adisyonları kalır)\n" +
        "-- IX_Orders_BusinessDate_OrderNo bozulmasın diye yalnız çakışan taşınanlar o günün en büyük numarasından sonra açılış sırasıyla numaralanır.\n" +
        "DECLARE @mv TABLE ([Id] uniqueidentifier PRIMARY KEY, [D] date, [No] int, [OpenedAt] datetimeoffset);\n" +
        "INSERT @mv SELECT o.[Id], x.[D], o.[OrderNo], o.[OpenedAt]\n" +
        "FROM [dbo].[Orders] o\n" +
        "CROSS APPLY (SELECT CAST(DATEADD(hour, -@h, SWITCHOFFSET(o.[OpenedAt], @off)) AS date) AS [D]) x\n" +
        "WHERE o.[BusinessDate] >= @floor AND o.[BusinessDate] > x.[D]\n" +
        "  AND EXISTS (SELECT 1 FROM [dbo].[BusinessDays] b WHERE b.[Date] = DATEADD(day, -1, o.[BusinessDate]));\n" +
        "DECLARE @rn TABLE ([Id] uniqueidentifier PRIMARY KEY, [NewNo] int);\n" +
        "WITH c AS (\n" +
        "  SELECT m.[Id], m.[D], ROW_NUMBER() OVER (PARTITION BY m.[D] ORDER BY m.[OpenedAt], m.[Id]) AS [Rn] FROM @mv m\n" +
        "  WHERE EXISTS (SELECT 1 FROM [dbo].[Orders] s WHERE s.[BusinessDate] = m.[D] AND s.[OrderNo] = m.[No] AND NOT EXISTS (SELECT 1 FROM @mv z WHERE z.[Id] = s.[Id]))\n" +
        "     OR EXISTS (SELECT 1 FROM @mv z WHERE z.[D] = m.[D] AND z.[No] = m.[No] AND (z.[OpenedAt] < m.[OpenedAt] OR (z.[OpenedAt] = m.[OpenedAt] AND z.[Id] < m.[Id]))))\n" +
        "INSERT @rn SELECT c.[Id], mx.[Mx] + c.[Rn] FROM c\n" +
        "CROSS APPLY (SELECT MAX(u.[N]) AS [Mx] FROM (\n" +
        "    SELECT s.[OrderNo] AS [N] FROM [dbo].[Orders] s WHERE s.[BusinessDate] = c.[D] AND NOT EXISTS (SELECT 1 FROM @mv z WHERE z.[Id] = s.[Id])\n" +
        "    UNION ALL SELECT z.[No] FROM @mv z WHERE z.[D] = c.[D]) u) mx;\n" +
        "UPDATE m SET m.[No] = r.[NewNo] FROM @mv m JOIN @rn r ON r.[Id] = m.[Id];\n" +
        "\n" +
        "DISABLE TRIGGER [dbo].[trg_Orders_ClosedDay] ON [dbo].[Orders];\n" +
        "UPDATE o SET o.[BusinessDate] = m.[D], o.[OrderNo] = m.[No], o.[UpdatedAt] = @now\n" +
        "FROM [dbo].[Orders] o JOIN @mv m ON m.[Id] = o.[Id];\n" +
        "ENABLE TRIGGER [dbo].[trg_Orders_ClosedDay] ON [dbo].[Orders];\n" +
        "\n" +
        "DISABLE TRIGGER [dbo].[trg_CashRegisterSessions_Closed] ON [dbo].[CashRegisterSessions];\n" +
        "UPDATE s SET s.[BusinessDate] = x.[D]\n" +
        "FROM [dbo].[CashRegisterSessions] s\n" +
        "CROSS APPLY (SELECT CAST(DATEADD(hour, -@h, SWITCHOFFSET(s.[OpenedAt], @off)) AS date) AS [D]) x\n" +
        "WHERE s.[BusinessDate] >= @floor AND s.[BusinessDate] > x.[D]\n" +
        "  AND EXISTS (SELECT 1 FROM [dbo].[BusinessDays] b WHERE b.[Date] = DATEADD(day, -1, s.[BusinessDate]));\n" +
        "ENABLE TRIGGER [dbo].[trg_CashRegisterSessions_Closed] ON [dbo].[CashRegisterSessions];\n" +
        "\n" +
        "DISABLE TRIGGER [dbo].[trg_FiscalReports_Immutable] ON [dbo].[FiscalReports];\n" +
        "UPDATE r SET r.[BusinessDate] = x.[D]\n" +
        "FROM [dbo].[FiscalReports] r\n" +
        "CROSS APPLY (SELECT CAST(DATEADD(hour, -@h, SWITCHOFFSET(r.[TakenAt], @off)) AS date) AS [D]) x\n" +
        "WHERE r.[BusinessDate] >= @floor AND r.[BusinessDate] > x.[D]\n" +
        "  AND EXISTS (SELECT 1 FROM [dbo].[BusinessDays] b WHERE b.[Date] = DATEADD(day, -1, r.[BusinessDate]));\n" +
        "ENABLE TRIGGER [dbo].[trg_FiscalReports_Immutable] ON [dbo].[FiscalReports];\n" +
        "\n" +
        "UPDATE c SET c.[BusinessDate] = x.[D]\n" +
        "FROM [dbo].[FiscalCancellations] c\n" +
        "CROSS APPLY (SELECT CAST(DATEADD(hour, -@h, SWITCHOFFSET(c.[At], @off)) AS date) AS [D]) x\n" +
        "WHERE c.[BusinessDate] >= @floor AND c.[BusinessDate] > x.[D]\n" +
        "  AND EXISTS (SELECT 1 FROM [dbo].[BusinessDays] b WHERE b.[Date] = DATEADD(day, -1, c.[BusinessDate]));\n" +
        "\n" +
        "UPDATE t SET t.[BusinessDate] = x.[D]\n" +
        "FROM [dbo].[LoyaltyCounterTopUps] t\n" +
        "CROSS APPLY (SELECT CAST(DATEADD(hour, -@h, SWITCHOFFSET(t.[CreatedAt], @off)) AS date) AS [D]) x\n" +
        "WHERE t.[BusinessDate] >= @floor AND t.[BusinessDate] > x.[D]\n" +
        "  AND EXISTS (SELECT 1 FROM [dbo].[BusinessDays] b WHERE b.[Date] = DATEADD(day, -1, t.[BusinessDate]));\n" +
        "\n" +
        "UPDATE f SET f.[BusinessDate] = CASE WHEN f.[BusinessDate] >= @floor AND f.[BusinessDate] > x.[D]\n" +
        "                                      AND EXISTS (SELECT 1 FROM [dbo].[BusinessDays] b WHERE b.[Date] = DATEADD(day, -1, f.[BusinessDate])) THEN x.[D] ELSE f.[BusinessDate] END,\n" +
        "             f.[SaleBusinessDate] = o.[BusinessDate]\n" +
        "FROM [dbo].[FiscalReturns] f\n" +
        "JOIN [dbo].[Orders] o ON o.[Id] = f.[OrderId]\n" +
        "CROSS APPLY (SELECT CAST(DATEADD(hour, -@h, SWITCHOFFSET(f.[At], @off)) AS date) AS [D]) x\n" +
        "WHERE (f.[BusinessDate] >= @floor AND f.[BusinessDate] > x.[D]\n" +
        "       AND EXISTS (SELECT 1 FROM [dbo].[BusinessDays] b WHERE b.[Date] = DATEADD(day, -1, f.[BusinessDate])))\n" +
        "   OR f.[SaleBusinessDate] <> o.[BusinessDate];"
    };
}
