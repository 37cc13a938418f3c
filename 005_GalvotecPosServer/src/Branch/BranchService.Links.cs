using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Core.MultiBranch;

namespace Galvotec.Pos.Server.Branch;

public sealed partial class BranchService
{
    /// <summary>Merkez kimliğinin bu şubedeki karşılığı; bağ yoksa null.</summary>
    private static Guid? LocalIdOf(List<CentralMenuLink> links, CentralMenuKind kind, Guid centralId) =>
        links.FirstOrDefault(l => l.Kind == kind && l.CentralId == centralId)?.LocalId;

    /// <summary>
    /// Merkez kimliğini yerel kayda bağlar. Aynı merkez kimliğinin bağı zaten varsa (yerel kaydı
    /// silinmiş olabilir) yeni yerel kayda yönlendirilir; bağ listesi de güncel kalır.
    /// </summary>
    private void Link(List<CentralMenuLink> links, CentralMenuKind kind, Guid centralId, Guid localId)
    {
        var existing = links.FirstOrDefault(l => l.Kind == kind && l.CentralId == centralId);
        if (existing is not null)
        {
            database.Entry(existing).Property(l => l.LocalId).CurrentValue = localId;
            return;
        }
        var link = new CentralMenuLink(kind, centralId, localId);
        database.CentralMenuLinks.Add(link);
        links.Add(link);
    }

    /// <summary>Bu şubeye yazılmış fiyat varsa o, yoksa merkezin fiyatı.</summary>
    private static decimal ResolveCentralPrice(Guid centralProductId, Guid? centralPortionId, decimal centralPrice,
        IReadOnlyList<CentralPriceOverride> overrides) =>
        overrides.FirstOrDefault(o => o.ProductId == centralProductId && o.PortionId == centralPortionId)?.Price
        ?? centralPrice;
}
