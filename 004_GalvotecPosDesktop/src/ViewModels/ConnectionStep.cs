/*
 * Holds one connection-check row whose title, detail and status raise change notifications for
 * bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Tek bir bağlantı kontrolü satırı — başlık + açıklama + durum.</summary>
public sealed partial class ConnectionStep : ObservableObject
{
    [ObservableProperty] private string _title;
    [ObservableProperty] private string? _detail;
    [ObservableProperty] private CheckStatus _status;

    public ConnectionStep(string title) => _title = title;

    /// <summary>
    /// Sets status, then detail, and each notifies separately when its value changes; passing null
    /// clears the detail.
    /// </summary>
    internal void Set(CheckStatus status, string? detail)
    {
        Status = status;
        Detail = detail;
    }
}
