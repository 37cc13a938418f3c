using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

using Galvotec.Pos.Contracts.Backup;

using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

/// <summary>Small helpers of the backup manager: the in-memory state, names, checks.</summary>
public sealed partial class BackupManager
{
    /// <summary>The last state each backup folder saved in this process, by full path.</summary>
    private static readonly ConcurrentDictionary<string, RecentState> RecentStates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How far ahead of now a stored backup time may be before it is taken for a wrong clock.</summary>
    private static readonly TimeSpan FutureTolerance = TimeSpan.FromHours(1);

    private sealed record RecentState(string? FileName, BackupStateRecord State);

    /// <summary>Failures a backup run reports and survives: database, disk, settings JSON.</summary>
    private static bool IsExpectedFailure(Exception exception)
        => exception is SqlException or DbUpdateException or IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException or TimeoutException;

    /// <summary>File name of a copy made at <paramref name="createdAt"/>; imported copies count as manual.</summary>
    private static string Name(DateTime createdAt, BackupKeyKind key, BackupKind kind = BackupKind.Manual)
        => string.Create(CultureInfo.InvariantCulture,
            $"Kod16Pos-{createdAt:yyyyMMdd-HHmmss}-{KeyName(kind)}-{KeyName(key)}.k16bak");

    /// <summary>True when both files hold the same bytes.</summary>
    private static async Task<bool> SameContentAsync(string first, string second, CancellationToken ct)
    {
        await using var a = File.OpenRead(first);
        await using var b = File.OpenRead(second);
        if (a.Length != b.Length)
            return false;
        var left = new byte[81920];
        var right = new byte[81920];
        while (true)
        {
            var read = await a.ReadAtLeastAsync(left, left.Length, throwOnEndOfStream: false, ct);
            var other = await b.ReadAtLeastAsync(right, right.Length, throwOnEndOfStream: false, ct);
            if (read != other || !left.AsSpan(0, read).SequenceEqual(right.AsSpan(0, other)))
                return false;
            if (read == 0)
                return true;
        }
    }

    /// <summary>
    /// After a restore, cached sessions belong to the old database and connected clients show its
    /// data: sessions are dropped and hub connections closed, so clients sign in again and reload.
    /// </summary>
    private void NotifyRestored(string name, string userName)
    {
        ResetBaselineAfterRestore(name, userName);
        sessions.InvalidateAll();
        var closed = hubs.AbortAll();
        logger.LogInformation("Backup {Name} restored by {User}: {Count} client connections closed to reload", name, userName, closed);
    }
}
