/*
 * Pairs a timestamp with a read-only list of recipe cost entries.
 */
using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.Inventory;

public sealed record RecipeCostReportDto(
    DateTimeOffset At,
    IReadOnlyList<RecipeCostDto> Items
);
