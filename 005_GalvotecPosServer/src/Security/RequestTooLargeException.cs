using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Server.Security;

/// <summary>İstek gövdesi boyut sınırını aştığında atılır (<c>code=REQUEST_TOO_LARGE</c>).</summary>
public sealed class RequestTooLargeException : DomainException
{
    /// <summary>
    /// The code REQUEST_TOO_LARGE is passed to DomainException as the error code.
    /// </summary>
    public RequestTooLargeException()
        : base("REQUEST_TOO_LARGE")
    {
    }
}
