using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Concurrency;

/// <summary>Optimistic-concurrency yeniden-deneme yardımcıları.</summary>
internal static class DbConcurrency
{
    /// <summary>Maksimum deneme sayısı.</summary>
    internal const int MaxAttempts = 4;

    private const string ReservationStampProperty1 = "ReservationStampProperty1";
    private const string ReservationStampProperty2 = "ReservationStampProperty2";
    private const string PreOrderStampProperty = "PreOrderStampProperty";
    private const string PreOrderFlagProperty = "PreOrderFlagProperty";

    /// <summary>Yürütür; EF DbUpdateConcurrencyException oluşursa ve çakışma kazananın bilinen bir
    /// değişikliğinden ibaretse yeniden dener. Aksi halde ya da deneme hakkı bittiğinde hata yukarı atılır.</summary>
    internal static async Task<T> WithAsync<T>(PosDbContext db, string operation, ILogger logger, Func<Task<T>> unit, CancellationToken ct)
    {
        // The loop has no exit condition. It ends only by returning a result or by an exception
        // escaping the filter below.
        for (var attemptNo = 1; ; attemptNo++)
        {
            // The unit is run again in full on each retry, so it must be safe to repeat.
            try
            {
                return await unit();
            }
            catch (DbUpdateConcurrencyException ex) when (attemptNo < MaxAttempts)
            {
                // Retry only when every conflicting difference is one this class knows to be
                // harmless. Anything else is rethrown with its original stack.
                if (!await ResolveAsWinnerAsync(ex, ct))
                    throw;
                await ReloadEntriesAsync(ex, ct);
                logger.LogWarning("concurrency.retry op={Operation} attempt={Attempt}", operation, attemptNo);
            }
        }
    }

    /// <summary>Çakışan her kayıt Reservation veya ReservationPreOrder ise, değiştirilmiş/silinmiş
    /// durumdaysa ve DB'deki farklar yalnızca kazananın bilinen değişiklikleriyse true döner.</summary>
    internal static async Task<bool> ResolveAsWinnerAsync(DbUpdateConcurrencyException ex, CancellationToken ct)
    {
        // With no entries there is nothing to judge, so the conflict counts as unknown.
        if (ex.Entries.Count == 0) return false;
        foreach (var entry in ex.Entries)
        {
            if (entry.Entity is not (Reservation or ReservationPreOrder)) return false;
            if (entry.State is not (EntityState.Modified or EntityState.Deleted)) return false;
            var latest = await entry.GetDatabaseValuesAsync(ct);
            // Null means the row no longer exists in the database, so the other side deleted it
            // and there is nothing to retry against.
            if (latest == null) return false;

            foreach (var property in entry.Metadata.GetProperties())
            {
                // Concurrency tokens always differ after the other side saves, so comparing them
                // would reject every conflict.
                if (property.IsConcurrencyToken) continue;
                var original = entry.OriginalValues[property];
                var current = latest[property];
                // A single unexplained difference in any property of any entry blocks the retry.
                if (!Equals(original, current) && !PurgeKnownWinnerConflict(entry.Entity, property.Name, original, current))
                    return false;
            }
        }
        return true;
    }

    /// <summary>Kazananın boş bir damga alanını doldurması ya da bir bayrağı kapatması bilinen,
    /// zararsız bir çakışma sayılır.</summary>
    private static bool PurgeKnownWinnerConflict(object entity, string propertyName, object? loaded, object? current)
    {
        // Names are matched as literal strings, so renaming a property stops its conflict from
        // being treated as harmless.
        return entity switch
        {
            Reservation when propertyName == ReservationStampProperty1 || propertyName == ReservationStampProperty2
                => loaded == null && current != null,
            ReservationPreOrder when propertyName == PreOrderStampProperty
                => loaded == null && current != null,
            ReservationPreOrder when propertyName == PreOrderFlagProperty
                => loaded is true && current is false,
            _ => false,
        };
    }

    /// <summary>ReservationPreOrder.KitchenTicketSentAt alanını değiştirilmiş olarak işaretler.</summary>
    internal static void MarkKitchenTicketSentModified(PosDbContext db, ReservationPreOrder preOrder)
    {
        db.Entry(preOrder).Property(p => p.KitchenTicketSentAt).IsModified = true;
    }

    /// <summary>Çakışan tüm kayıtları DB'den yeniden yükler.</summary>
    internal static async Task ReloadEntriesAsync(DbUpdateConcurrencyException ex, CancellationToken ct)
    {
        foreach (var entry in ex.Entries)
            await entry.ReloadAsync(ct);
    }
}
