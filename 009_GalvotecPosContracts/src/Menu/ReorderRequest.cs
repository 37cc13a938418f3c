using System;
using System.Collections.Generic;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Menu;

/// <summary>
/// Position in Ids becomes SortOrder, so the first id gets 0 and list order is the whole contract.
/// </summary>
public sealed record ReorderRequest
{
    /// <summary>
    /// Yeni sıra — listedeki yeni sıralama index'i = SortOrder.
    /// Üst sınır 2000: BulkPrime ile 40 kategori × 50 ürün yeterli bir değer.
    /// </summary>
    [CountRange(minimum: 1, maximum: 2000)]
    public List<Guid> Ids { get; init; } = new();
}
