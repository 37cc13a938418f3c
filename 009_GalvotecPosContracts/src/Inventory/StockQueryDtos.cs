/*
 * Immutable record shapes for stock query results: per-item levels with per-warehouse breakdowns,
 * a dated snapshot with a total value, expiring lots, and alerts that pair critical items with
 * expiring lots.
 */
using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.Inventory;

public sealed record StockLevelDto(
    Guid StockItemId,
    string Name,
    string Code,
    string? Group,
    StockItemKind Kind,
    StockUnit Unit,
    decimal Quantity,
    decimal AverageCost,
    decimal Value,
    decimal? MinQuantity,
    StockLevelStatus Status,
    IReadOnlyList<StockWarehouseLevelDto> Warehouses);

/// <summary>
/// WarehouseId is nullable, so a snapshot need not name one warehouse.
/// </summary>
public sealed record StockLevelsDto(
    DateTimeOffset At,
    Guid? WarehouseId,
    decimal TotalValue,
    IReadOnlyList<StockLevelDto> Items);

public sealed record ExpiringLotDto(
    Guid StockItemId,
    string StockItemName,
    StockUnit Unit,
    string DocumentCode,
    DateOnly ExpiryDate,
    string LotNo,
    decimal RemainingQuantity,
    int DaysLeft);

/// <summary>
/// Critical reuses StockLevelDto, so alert entries carry the same fields as level listings.
/// </summary>
public sealed record StockAlertsDto(
    DateTimeOffset At,
    IReadOnlyList<StockLevelDto> Critical,
    IReadOnlyList<ExpiringLotDto> Expiring);
