using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Galvotec.Pos.Server.Branch;

/// <summary>
///     Kapanan günleri kuyruğa alır ve senkron işçisini periyodik taramayı beklemeden uyandırır;
///     uyandırma kanalı tek elemanlıdır, dolu iken yeni uyandırmalar düşürülür.
/// </summary>
public sealed class BranchSyncSignal
{
    readonly ConcurrentQueue<DateOnly> _daysClosed = new();
    /// <summary>
    /// With capacity 1 and DropWrite, any number of wakes before the worker reads collapse into one
    /// pending signal.
    /// </summary>
    readonly Channel<bool> _wake = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
        { FullMode = BoundedChannelFullMode.DropWrite });

    public void DayClosed(DateOnly day)
    {
        // Enqueue before waking so a worker woken by this call always finds the day in the queue.
        _daysClosed.Enqueue(day);
        Wake();
    }

    public void Wake() => _wake.Writer.TryWrite(true);

    public ChannelReader<bool> Reader => _wake.Reader;

    /// <summary>
    /// Returns an empty list when no day has closed since the last drain.
    /// </summary>
    public List<DateOnly> DrainClosedDays()
    {
        var list = new List<DateOnly>();
        while (_daysClosed.TryDequeue(out var d)) list.Add(d);
        return list;
    }
}
