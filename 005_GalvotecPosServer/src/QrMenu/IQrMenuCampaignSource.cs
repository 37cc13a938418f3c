/*
 * Supplies the campaign prices active at a given moment, keyed by Guid.
 */
namespace Galvotec.Pos.Server.QrMenu;

public interface IQrMenuCampaignSource
{
    Task<IReadOnlyDictionary<Guid, QrCampaignPrice>> GetActivePricesAsync(DateTimeOffset now, CancellationToken ct);
}
