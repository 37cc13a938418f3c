/*
 * Polling channels deliver orders through FetchNewOrdersAsync; webhook channels push them.
 */
namespace Galvotec.Pos.Delivery.Channels;

public enum OrderIntakeMode
{
    Webhook = 1,
    Polling = 2
}
