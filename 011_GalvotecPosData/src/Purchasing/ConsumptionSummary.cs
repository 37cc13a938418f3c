/*
 * Keeps a per-item, per-business-date summary of stock movements up to date incrementally, using a
 * sequence watermark stored in a single state row with Id 1. RefreshAsync runs one SQL batch that
 * takes an exclusive application lock, reads the watermark, finds the item/date pairs touched by
 * newer movements, recomputes their totals, merges them into the summary table and advances the
 * watermark. StockDailyConsumption and PurchaseAssistantState match the columns of the summary and
 * state tables that the batch writes.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Galvotec.Pos.Data.Purchasing;

/// <summary>
/// One summary row per StockItemId and BusinessDate, filled only by the MERGE in RefreshSql.
/// </summary>
public sealed class StockDailyConsumption
{
    public Guid StockItemId { get; set; }
    public DateOnly BusinessDate { get; set; }
    public decimal SaleQuantity { get; set; }
    public decimal CompQuantity { get; set; }
    public decimal WasteQuantity { get; set; }
    public decimal PurchaseQuantity { get; set; }
    public decimal NetQuantity { get; set; }
    public int MovementCount { get; set; }
}

public sealed class PurchaseAssistantState
{
    public int Id { get; set; }
    public long LastSequence { get; set; }
    public DateTimeOffset RefreshedAt { get; set; }
}

public static class ConsumptionSummary
{
    public const string TableName = "StockDailyConsumptions";

    private const string RefreshSql = """
SET NOCOUNT ON;
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @r int;
EXEC @r = sp_getapplock @Resource = N'galvotec_purchase_summary', @LockMode = N'Exclusive', @LockOwner = N'Transaction', @LockTimeout = 15000;
IF @r < 0 THROW 51002, N'Satın alma özeti kilidi alınamadı.', 1;
IF NOT EXISTS (SELECT 1 FROM dbo.PurchaseAssistantStates WHERE Id = 1)
    INSERT dbo.PurchaseAssistantStates (Id, LastSequence, RefreshedAt) VALUES (1, 0, SYSDATETIMEOFFSET());
DECLARE @last bigint = (SELECT LastSequence FROM dbo.PurchaseAssistantStates WHERE Id = 1);
DECLARE @max bigint = ISNULL((SELECT MAX(Sequence) FROM dbo.StockMovements), 0);
IF @max > @last
BEGIN
    ;WITH k AS (
        SELECT DISTINCT StockItemId, BusinessDate FROM dbo.StockMovements WHERE Sequence > @last AND Sequence <= @max
    ), s AS (
        SELECT m.StockItemId, m.BusinessDate,
            SUM(CASE WHEN m.Type = 5 THEN -m.Quantity ELSE 0 END) AS SaleQuantity,
            SUM(CASE WHEN m.Type = 6 THEN -m.Quantity ELSE 0 END) AS CompQuantity,
            SUM(CASE WHEN m.Type IN (7, 8) THEN -m.Quantity ELSE 0 END) AS WasteQuantity,
            SUM(CASE WHEN m.Type = 1 THEN m.Quantity ELSE 0 END) AS PurchaseQuantity,
            SUM(m.Quantity) AS NetQuantity,
            COUNT(*) AS MovementCount
        FROM dbo.StockMovements m
        INNER JOIN k ON k.StockItemId = m.StockItemId AND k.BusinessDate = m.BusinessDate
        WHERE m.Sequence <= @max
        GROUP BY m.StockItemId, m.BusinessDate
    )
    MERGE dbo.StockDailyConsumptions WITH (HOLDLOCK) AS t
    USING s ON t.StockItemId = s.StockItemId AND t.BusinessDate = s.BusinessDate
    WHEN MATCHED THEN UPDATE SET SaleQuantity = s.SaleQuantity, CompQuantity = s.CompQuantity, WasteQuantity = s.WasteQuantity,
        PurchaseQuantity = s.PurchaseQuantity, NetQuantity = s.NetQuantity, MovementCount = s.MovementCount
    WHEN NOT MATCHED THEN INSERT (StockItemId, BusinessDate, SaleQuantity, CompQuantity, WasteQuantity, PurchaseQuantity, NetQuantity, MovementCount)
        VALUES (s.StockItemId, s.BusinessDate, s.SaleQuantity, s.CompQuantity, s.WasteQuantity, s.PurchaseQuantity, s.NetQuantity, s.MovementCount);
    UPDATE dbo.PurchaseAssistantStates SET LastSequence = @max, RefreshedAt = SYSDATETIMEOFFSET() WHERE Id = 1;
END
COMMIT TRANSACTION;
SELECT @max;
""";

    /// <summary>
    /// Returns the highest movement sequence seen. It does so even when nothing new was found and
    /// the batch changed nothing.
    /// </summary>
    public static async Task<long> RefreshAsync(PosDbContext db, CancellationToken ct)
    {
        // Other providers get 0 and no work is done.
        if (!db.Database.IsSqlServer()) return 0;

        var connection = db.Database.GetDbConnection();
        // Tracks whether this method opened the connection, so it only closes a connection it
        // opened itself.
        bool opened = false;
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await db.Database.OpenConnectionAsync(ct);
            opened = true;
        }

        try
        {
            try
            {
                await using var command = connection.CreateCommand();
                command.CommandText = RefreshSql;
                command.CommandTimeout = 120;
                var transaction = db.Database.CurrentTransaction;
                // Enlists in an open EF transaction. The batch's own BEGIN and COMMIT then nest,
                // so the lock and the changes last until the caller commits.
                if (transaction is not null) command.Transaction = transaction.GetDbTransaction();
                var scalar = await command.ExecuteScalarAsync(ct);
                // A null or DBNull scalar becomes 0.
                return scalar is null or DBNull ? 0 : Convert.ToInt64(scalar, CultureInfo.InvariantCulture);
            }
            catch (SqlException exception) when (exception.Number == 51002)
            {
                // Error 51002 is the THROW the batch raises when sp_getapplock fails within 15
                // seconds, and it reaches callers as a TimeoutException.
                throw new TimeoutException(exception.Message, exception);
            }
        }
        finally
        {
            if (opened) await db.Database.CloseConnectionAsync();
        }
    }
}
