/*
 * Loads JSON settings, measures database content against the last backup baseline, refreshes and
 * broadcasts backup health, and resumes a pending backup recorded for the current directory.
 * Health refresh first merges the persisted state into the caller's state, then judges it. It
 * saves the state and raises an event only when the healthy flag changes. Content measurement and
 * safe refresh turn the listed expected failures into logged warnings.
 */
using System.Text.Json;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Services;

public sealed partial class BackupManager
{
    /// <summary>
    /// A missing row or a JSON null gives a new T, so callers always receive an instance; malformed
    /// JSON still throws JsonException.
    /// </summary>
    private async Task<T> LoadSettingAsync<T>(string key, CancellationToken ct) where T : new()
    {
        var value = await db.IntegrationSettings.AsNoTracking().FirstOrDefaultAsync(item => item.Key == key, ct);
        return value != null
            ? JsonSerializer.Deserialize<T>(value.ValueJson, JsonOptions) ?? new T()
            : new T();
    }

    private async Task<BackupContentSummary?> MeasureContentAsync(CancellationToken ct)
    {
        // Listed database, file and JSON failures return null instead of throwing, so callers must
        // handle a missing summary.
        try
        {
            var summary = await BackupGuard.MeasureAsync(db, clock.GetUtcNow(), ct);
            var baseline = BackupGuard.Baseline(directory);
            IReadOnlyDictionary<string, long>? deletedCounts = null;
            var baselineSequence = baseline?.Item2.AuditSequence;
            // Deletes are counted only when both sequences exist and the current one is not behind
            // the baseline; otherwise Judge receives null deletion counts.
            if (baselineSequence.HasValue && summary.AuditSequence.HasValue && summary.AuditSequence.Value >= baselineSequence.Value)
            {
                deletedCounts = await BackupGuard.CountAppDeletesAsync(db, baselineSequence.Value, ct);
            }

            var (suspicious, reasons) = BackupIntegrityRule.Judge(baseline?.Item2.Counts, summary.Counts, deletedCounts);
            summary.Suspicious = suspicious;
            summary.Reasons = reasons;
            summary.BaselineFile = baseline?.Item1;
            return summary;
        }
        catch (Exception exception) when (exception is SqlException or InvalidOperationException or IOException or UnauthorizedAccessException or JsonException)
        {
            logger.LogWarning(exception, aua.ezu.zZ());
            return null;
        }
    }

    private async Task<(bool Healthy, string Message)> RefreshHealthAsync(BackupSettingsRecord settings, BackupStateRecord state, CancellationToken ct)
    {
        MergeState(state, await LoadStateAsync(ct), clock.GetUtcNow(), clock.LocalTimeZone);
        var (healthy, message) = Health(settings, state);
        // If LastHealthy was true and health is now false, the state is saved, a warning is logged
        // and an event is sent; later unhealthy refreshes only return the result.
        if (state.LastHealthy != healthy)
        {
            state.LastHealthy = healthy;
            await SaveStateAsync(state, ct);
            if (!healthy)
            {
                logger.LogWarning(aua.ezu.zz(), message);
            }

            await events.BackupHealthChanged(new BackupHealthEvent(healthy, state.LastSuccessAt, message, clock.GetUtcNow()));
        }

        return (healthy, message);
    }

    private async Task RefreshHealthSafelyAsync(BackupSettingsRecord settings, BackupStateRecord state, CancellationToken ct)
    {
        // Only failures accepted by IsExpectedFailure are logged here; all others propagate.
        try
        {
            await RefreshHealthAsync(settings, state, ct);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            logger.LogWarning(exception, aua.ezu.aAA());
        }
    }

    private async Task ResumePendingBackupAsync(CancellationToken ct)
    {
        // Keying by full path lets relative and absolute forms of the same directory find one
        // entry.
        var key = Path.GetFullPath(directory);
        if (!PendingStates.TryGetValue(key, out var pending))
        {
            return;
        }

        var fileName = pending.FileName;
        // A recorded file that no longer exists drops the entry without completing it.
        if (fileName != null && !System.IO.File.Exists(Path.Combine(directory, fileName)))
        {
            PendingStates.TryRemove(key, out _);
            return;
        }

        // The JSON round trip builds a separate state object, so completion does not change the
        // stored pending state.
        var state = JsonSerializer.Deserialize<BackupStateRecord>(JsonSerializer.Serialize(pending.State, JsonOptions), JsonOptions);
        if (await CompletePendingAsync(state!, ct))
        {
            // Removes the entry only if the key still maps to this same pending value, so a newer
            // entry is kept; if completion fails, the entry stays for a later attempt.
            PendingStates.TryRemove(new KeyValuePair<string, PendingStateWrite>(key, pending));
            logger.LogInformation(aua.ezu.aAa(), pending.FileName ?? aua.ezu.aAB());
        }
    }
}
