using System.ComponentModel;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>Watches whether the internet (the cloud) is reachable.</summary>
public interface ICloudReachabilityProbe : INotifyPropertyChanged
{
    InternetReachability State { get; }

    bool IsEnabled { get; }

    void Start();

    void ReportCloudResult(bool reachable);
}
