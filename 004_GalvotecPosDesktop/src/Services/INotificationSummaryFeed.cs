using System.ComponentModel;
using Galvotec.Pos.Contracts.Notifications;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>The server's notification summary for the bell.</summary>
public interface INotificationSummaryFeed : INotifyPropertyChanged
{
    NotificationSummaryDto? Current { get; }

    void RequestRefresh();
}
