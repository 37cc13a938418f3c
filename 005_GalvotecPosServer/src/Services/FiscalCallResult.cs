/*
 * Wraps a fiscal operation's result with its order id and a flag, so ToHttp answers 202 Accepted
 * pointing at the order, or 200 OK with the value.
 */
using Microsoft.AspNetCore.Http;

namespace Galvotec.Pos.Server.Services;

public static class FiscalCallResult
{
    public static FiscalCallResult<T> Ok<T>(Guid orderId, T value)
        => new(value, Accepted: false, orderId);

    public static FiscalCallResult<T> Accepted<T>(Guid orderId, T value)
        => new(value, Accepted: true, orderId);
}

public sealed record FiscalCallResult<T>(T Value, bool Accepted, Guid OrderId)
{
    public IResult ToHttp()
        => Accepted ? Results.Accepted($"/api/orders/{OrderId}", Value)
                    : Results.Ok(Value);
}
