using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Products;
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Inventory;

#if false // repeats SetupResaleRequest in DtoPacking.cs, the copy built
/// <summary>
/// Body of <c>POST /api/edu/inventory/setup-resale</c>. Generates a hidden
/// 1:1 <see cref="StockItem"/> for every product in the list. Idempotent —
/// products that already have a LinkedStockItem are reported back as
/// <c>AlreadyLinked</c> rather than erroring.
///
/// <para><b>Tier gate:</b> requires <c>PlanFeatures.Inventory</c>. The
/// generated items are hidden from the Edu UI so the small/medium operator
/// never sees them — the feature flips off and the admin tab shows them
/// again side-by-side.</para>
/// </summary>
public sealed record SetupResaleRequest
{
    /// <summary>
    /// At least one id is required; an empty list fails validation before any work. Duplicate ids
    /// are not rejected here, so a repeated product can appear twice in the result rows.
    /// </summary>
    [MinLength(1)]
    public List<Guid> ProductIds { get; init; } = [];
}
#endif

/// <summary>
/// Per-batch result. <see cref="Created"/> and <see cref="Linked"/> match
/// the UI's green "Eklendi" / blue "Bağlandı" pill colours; <see cref="Skipped"/>
/// covers input rows we couldn't act on (product not found / not in tenant /
/// already linked to something else).
/// </summary>
public sealed record SetupResaleResultDto(
    int Created,
    int Linked,
    int AlreadyLinked,
    int Skipped,
    IReadOnlyList<SetupResaleResultItem> Items);

#if false // repeats SetupResaleResultItem in DtoPacking.cs, the copy built
/// <summary>
/// Per-row outcome. <see cref="Reason"/> is provided for skipped rows so the
/// UI can surface a tooltip ("Already linked to stock item XYZ" / "Product not
/// in this tenant").
/// </summary>
public sealed record SetupResaleResultItem(
    Guid ProductId,
    string ProductName,
    ProductStockLinkKind Result,
    string? Reason = null);
#endif
