namespace Galvotec.Pos.Desktop.Services.Sound;

public sealed partial class OrderSoundService
{
    /// <summary>The alarms are muted now.</summary>
    public bool IsMuted
    {
        get
        {
            lock (_gate)
            {
                return _scheduler.IsMuted(_time.GetUtcNow());
            }
        }
    }

    /// <summary>Queues every alarm that is due now (first plays and reminders), one per channel.</summary>
    private void Raise()
    {
        IReadOnlyList<DuePlay> due;
        lock (_gate)
        {
            var settings = _settings.Current;
            var quiet = settings.IsQuietTime(TimeOnly.FromDateTime(_time.GetLocalNow().DateTime));
            due = _scheduler.TakeDue(_time.GetUtcNow(), settings, quiet);
        }

        foreach (var play in due)
        {
            Enqueue(new QueuedAlarm(play.Channel, IsPreview: false, IsReminder: play.IsReminder));
        }

        if (due.Count > 0)
        {
            RefreshIndicator();
        }
    }
}
