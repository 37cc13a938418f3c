using System;

namespace Galvotec.Pos.Contracts.Cash;

/// <summary>
/// A cash register with the display name of its assigned device.
/// </summary>
public sealed record CashRegisterDto(
    Guid Id,
    string Name,
    Guid? DeviceId,
    string DeviceName,
    bool IsActive,
    int SortOrder);
