/*
 * Resolves channel adapters by kind and enumerates all of them.
 */
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels;

public interface IDeliveryChannelRegistry
{
    IDeliveryChannel Get(DeliveryChannelKind kind);
    IEnumerable<IDeliveryChannel> All { get; }
}
