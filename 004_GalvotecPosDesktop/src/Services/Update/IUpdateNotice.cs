/*
 * Read-only face of the till update state for the UI, plus commands to fire the update task or
 * relaunch; implementers lacking refresh or relaunch inherit the defaults.
 */
using Galvotec.Pos.Contracts.Update;

namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>Kasa yazılımı güncelleme durumunun arayüze açılan yüzü.</summary>
public interface IUpdateNotice
{
    bool IsAvailable { get; }
    string? Version { get; }
    string? Label { get; }
    bool Mandatory { get; }
    string? Message { get; }
    UpdateStatusDto? ServerStatus { get; }
    bool InstallOnExit { get; set; }

    event EventHandler? Changed;

    bool TriggerNow();

    /// <summary>
    /// Defaults report nothing to do: refresh completes immediately and relaunch is unavailable.
    /// </summary>
    public Task RefreshAsync(CancellationToken ct) => Task.CompletedTask;

    public bool CanRelaunch => false;

    public bool StartRelaunch() => false;

    public Task<bool> CanRelaunchAsync(TimeSpan wait) => Task.FromResult(CanRelaunch);
}
