using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Security;
using Galvotec.Pos.Server.Security;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galvotec.Tests.Server;

/// <summary>The field key check each server start runs, on the SQLite stand-in.</summary>
public sealed class FieldKeyCheckTests
{
    private static AesGcmFieldProtector Key(byte b) => new(Enumerable.Repeat(b, 32).ToArray(), Enumerable.Repeat(b, 32).ToArray());

    [Fact]
    public async Task The_sealed_key_passes_the_next_start_and_another_key_is_refused()
    {
        using var connection = new SqliteConnection("DataSource=:memory:");
        connection.Open();
        PosDbContext NewContext() => new(new DbContextOptionsBuilder<PosDbContext>().UseSqlite(connection).Options);
        await using (var db = NewContext())
        {
            db.Database.EnsureCreated();
            await FieldKeyCheck.VerifyAsync(db, Key(7), "data", NullLogger.Instance);
        }

        await using (var db = NewContext())
            await FieldKeyCheck.VerifyAsync(db, Key(7), "data", NullLogger.Instance);
        await using (var db = NewContext())
            await Assert.ThrowsAsync<FieldKeyMismatchException>(() => FieldKeyCheck.VerifyAsync(db, Key(8), "data", NullLogger.Instance));
    }
}
