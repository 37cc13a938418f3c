/*
 * Pairs a delivery channel with a bindable checked flag, showing its display text and notifying
 * listeners when IsChecked changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed partial class ChannelToggle : ObservableObject
{
    public ChannelToggle(DeliveryChannel channel, bool isChecked)
    {
        Channel = channel;
        // Writes the backing field directly, so the initial value raises no property-changed
        // notification.
        _isChecked = isChecked;
    }

    public DeliveryChannel Channel { get; }
    public string Name => DeliveryTexts.Channel(Channel);

    [ObservableProperty]
    private bool _isChecked;
}
