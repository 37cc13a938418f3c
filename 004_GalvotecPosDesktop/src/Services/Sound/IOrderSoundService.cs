using System.ComponentModel;
using Galvotec.Pos.Contracts.Realtime;

namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>Plays and repeats the order alarms.</summary>
public interface IOrderSoundService : INotifyPropertyChanged
{
    int PendingCount { get; }

    bool SpeechAvailable { get; }

    string? SpeechVoiceName { get; }

    void OnDeliveryOrderReceived(DeliveryOrderEvent e);

    void MuteFor(TimeSpan duration);

    void Preview(SoundChannel channel, SoundPreview? options = null);
}
