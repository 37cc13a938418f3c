/*
 * Carries an integration secret value; validation requires 8 to 512 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.SystemInfo;

public sealed record SetIntegrationSecretRequest
{
    [Required, StringLength(512, MinimumLength = 8)]
    public string Value { get; init; } = string.Empty;
}
