/*
 * Indexes the injected channel adapters by their Kind and looks them up on request. A kind with no
 * adapter raises a configuration exception.
 */
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels;

/// <summary>
/// Kanal adaptörlerini kind'a göre çözer.
/// </summary>
public sealed class DeliveryChannelRegistry : IDeliveryChannelRegistry
{
    private readonly Dictionary<DeliveryChannelKind, IDeliveryChannel> _channels;

    public DeliveryChannelRegistry(IEnumerable<IDeliveryChannel> channels)
    {
        _channels = new Dictionary<DeliveryChannelKind, IDeliveryChannel>();
        // Duplicate kinds do not throw; the adapter enumerated last replaces earlier ones.
        foreach (var c in channels)
            _channels[c.Kind] = c;
    }

    public IDeliveryChannel Get(DeliveryChannelKind kind)
    {
        if (!_channels.TryGetValue(kind, out var adapter))
            throw new ChannelConfigurationException($"{kind} kanalı için adaptör kayıtlı değil.");
        return adapter;
    }

    public IEnumerable<IDeliveryChannel> All => _channels.Values;
}
