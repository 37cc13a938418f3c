/*
 * Records for creating or editing cash registers and owner accounts, with data-annotation rules
 * that a validator can check.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Cash;

public sealed record CashRegisterRequest
{
    /// <summary>
    /// Both the attribute and the minimum length reject an empty name, so the string.Empty default
    /// fails validation until a name is set.
    /// </summary>
    [Required]
    [StringLength(40, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    public Guid? DeviceId { get; init; }

    public bool IsActive { get; init; } = true;

    [Range(0, 10_000)]
    public int SortOrder { get; init; }
}

public sealed record OwnerAccountDto(
    Guid Id,
    string Name,
    OwnerAccountKind Kind,
    bool IsActive);

public sealed record OwnerAccountRequest
{
    [Required]
    [StringLength(60, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// An integer cast to the enum that matches no defined member fails this check.
    /// </summary>
    [EnumDataType(typeof(OwnerAccountKind))]
    public OwnerAccountKind Kind { get; init; } = OwnerAccountKind.Bank;

    public bool IsActive { get; init; } = true;
}
