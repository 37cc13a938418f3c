/*
 * Carries a PIN to check against a single permission.
 */
using System.ComponentModel.DataAnnotations;

using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Auth;

public sealed record VerifyApprovalRequest
{
    [Required]
    [Pin]
    public string Pin { get; init; } = string.Empty;

    /// <summary>
    /// EnumDataType rejects numeric values that no Permission member defines.
    /// </summary>
    [EnumDataType(typeof(Permission))]
    public Permission Permission { get; init; }
}
