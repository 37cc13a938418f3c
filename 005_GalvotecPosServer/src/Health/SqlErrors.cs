/*
 * Finds the SQL error number by walking at most eight exception levels, taking an
 * `AggregateException`'s first inner exception. Numbers listed in
 * `HealthCategories.TransientSqlNumbers` count as transient; no `SqlException` within reach yields
 * null and non-transient.
 */
using Galvotec.Pos.Contracts.Health;
using Microsoft.Data.SqlClient;

namespace Galvotec.Pos.Server.Health;

/// <summary>SQL hata numarasını bulur ve geçici hataları tanır.</summary>
public static class SqlErrors
{
    public static int? Number(Exception ex)
    {
        Exception? current = ex;
        for (int depth = 0; depth < 8 && current is not null; depth++)
        {
            if (current is SqlException sql)
                return sql.Number;
            current = current is AggregateException agg && agg.InnerExceptions.Count > 0
                ? agg.InnerExceptions[0]
                : current.InnerException;
        }

        return null;
    }

    public static bool IsTransient(Exception ex)
        => Number(ex) is { } number && HealthCategories.TransientSqlNumbers.Contains(number);
}
