using System.Threading.Channels;
using Galvotec.Pos.Contracts.Backup;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Handoff channel from the Settings controller to the daily backup worker. The controller
/// calls <see cref="Request"/> to queue a one-shot run — the worker wakes, performs the
/// backup, and resumes idling. A bounded channel of size four drops additional requests so
/// a stuck DBA pressing the button can't pile up work.
/// </summary>
public sealed class BackupTrigger
{
    /// <summary>
    /// TryWrite returns false when four requests are already queued. That result is discarded, so
    /// an extra request is dropped silently and the caller gets no signal.
    /// </summary>
    public void Request(BackupKind kind) => _channel.Writer.TryWrite(kind);

    public ChannelReader<BackupKind> Reader => _channel.Reader;

    private readonly Channel<BackupKind> _channel = Channel.CreateBounded<BackupKind>(
        new BoundedChannelOptions(4) { FullMode = BoundedChannelFullMode.DropWrite });
}
