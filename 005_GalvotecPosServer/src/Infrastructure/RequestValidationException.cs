using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Błędy walidacji wejścia HTTP zebrane w słowniku pole → kody błędów.
/// Handler mapuje to na 400 <c>validation_failed</c> z rozszerzeniem <c>errors</c>.
/// </summary>
public sealed class RequestValidationException(Dictionary<string, string[]> errors)
    : DomainException(DomainCodes.ValidationFailed)
{
    /// <summary>
    /// Maps field name to error codes; the handler copies it into the "errors" extension of the 400
    /// response.
    /// </summary>
    public Dictionary<string, string[]> Errors { get; } = errors;
}
