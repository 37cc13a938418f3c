/*
 * Persists pending RelayStatusUpdate items as a whole list: LoadAsync reads the list and SaveAsync
 * writes it back.
 */
namespace Galvotec.Pos.Delivery.Relay;

/// <summary>POS tarafındaki bekleyen bildirim kutusu.</summary>
public interface IRelayOutboxStore
{
    Task<IReadOnlyList<RelayStatusUpdate>> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(IReadOnlyList<RelayStatusUpdate> items, CancellationToken ct = default);
}
