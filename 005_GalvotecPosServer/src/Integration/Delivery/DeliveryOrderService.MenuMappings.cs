/*
 * Saves a batch of delivery-channel menu mappings and returns the full mapping list. The caller
 * first needs the ManageMenu permission on a new operation context. Each item's product and
 * modifier ids are checked, then the item is matched on channel, store, channel item id and kind,
 * and either added or updated. A single save commits the batch, and only then is the mapping
 * notifier signalled.
 */
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Integration.Delivery;

public sealed partial class DeliveryOrderService
{
    /// <summary>
    /// Creates or updates the channel menu mappings in the request and returns all mappings.
    /// </summary>
    public async Task<IReadOnlyList<ChannelMenuMappingDto>> UpsertMenuMappingsAsync(
        UpsertChannelMenuMappingsRequest request, CancellationToken ct)
    {
        (await _opContexts.CreateAsync("delivery.mappings.upsert", false, ct)).Require(Permission.ManageMenu);

        // A NotFoundException on a later item leaves the loop before SaveChangesAsync, so rows
        // added or updated earlier in this call are not persisted.
        foreach (var item in request.Items)
        {
            if (item.ProductId is { } pid)
            {
                var exists = await _db.Products.AnyAsync(p => p.Id == pid, ct);
                if (!exists) throw new NotFoundException(nameof(Product), pid);
            }
            if (item.ModifierId is { } mid)
            {
                var exists = await _db.Modifiers.AnyAsync(m => m.Id == mid, ct);
                if (!exists) throw new NotFoundException(nameof(Modifier), mid);
            }

            // An empty store id means the mapping applies to every store ("*").
            var channel = (Galvotec.Pos.Core.Delivery.DeliveryChannel)item.Channel;
            // Non-empty ids are trimmed, so " 12 " and "12" resolve to the same stored key "12".
            var store = string.IsNullOrWhiteSpace(item.ChannelStoreId)
                ? "*"
                : item.ChannelStoreId.Trim();
            var kind = item.Kind;
            var existing = await _db.ChannelMenuMappings.FirstOrDefaultAsync(
                x => x.Channel == channel
                     && x.ChannelStoreId == store
                     && x.ChannelItemId == item.ChannelItemId
                     && x.Kind == kind, ct);
            if (existing is null)
                _db.ChannelMenuMappings.Add(new ChannelMenuMapping(
                    channel, store, item.ChannelItemId, kind, item.ProductId, item.PortionId, item.ModifierId, item.Note));
            else
                existing.Update(store, item.ChannelItemId, kind, item.ProductId, item.PortionId, item.ModifierId, item.Note);
        }

        await _db.SaveChangesAsync(ct);
        // Signal is reached only after the save succeeds, so a failed save sends no notification.
        _mappingNotifier.Signal();
        return await ListMenuMappingsAsync(null, ct);
    }
}
