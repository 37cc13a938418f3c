using System.Runtime.CompilerServices;

using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Server.Security;

using Microsoft.AspNetCore.Http.HttpResults;

namespace Galvotec.Pos.Server.Realtime;

/// <summary>
/// Endpoint filter'ları — controller'lara dokunmadan SignalR yayını ekler.
///
/// Filter, handler'ı sarar; handler başarıyla bittiyse ilgili olayı
/// yayınlar ve handler'ın sonucunu olduğu gibi döndürür.
/// </summary>
public static class ChangeEventFilters
{
    /// <summary>
    /// Kat/masa değişikliğini tüm bağlılara yayınlar. Hedef ve değişiklik
    /// türü parametre olarak verilir; varlık id'si önce sonuçtan, yoksa
    /// route'taki 'id' değerinden alınır.
    /// </summary>
    public static RouteHandlerBuilder PublishesFloorChanged(this RouteHandlerBuilder builder, string target, string changeKind)
    {
        // The handler always runs first and its result is returned unchanged, so a publish never
        // alters or blocks the response.
        return builder.AddEndpointFilter(async (ctx, next) =>
        {
            object? result = await next(ctx);
            if (Succeeded(ctx.HttpContext, result))
            {
                // Services are resolved only after success, so failed requests cost no lookups.
                var (publisher, now, deviceId) = Services(ctx.HttpContext);
                await publisher.FloorChanged(new FloorChangedEvent(
                    Target: target,
                    ChangeKind: changeKind,
                    Id: ResultId(result) ?? RouteId(ctx.HttpContext),
                    At: now,
                    ByDeviceId: deviceId));
            }
            return result;
        });
    }

    /// <summary>
    /// Unlike floor changes, the route id wins over the result id here, and nothing is published
    /// when neither yields a Guid.
    /// </summary>
    public static RouteHandlerBuilder PublishesCustomerChanged(this RouteHandlerBuilder builder, string changeKind)
        {
            return builder.AddEndpointFilter(async (ctx, next) =>
            {
                object? result = await next(ctx);
                if (Succeeded(ctx.HttpContext, result) && (RouteId(ctx.HttpContext) ?? ResultId(result)) is { } id)
                {
                    var (publisher, now, deviceId) = Services(ctx.HttpContext);
                    await publisher.CustomerChanged(new CustomerChangedEvent(
                        id, changeKind, now, deviceId));
                }
                return result;
            });
        }

        public static RouteHandlerBuilder PublishesCashSessionChanged(this RouteHandlerBuilder builder, string changeKind)
        {
            return builder.AddEndpointFilter(async (ctx, next) =>
            {
                object? result = await next(ctx);
                if (Succeeded(ctx.HttpContext, result) && (RouteId(ctx.HttpContext) ?? ResultId(result)) is { } id)
                {
                    var (publisher, now, deviceId) = Services(ctx.HttpContext);
                    await publisher.CashSessionChanged(new CashSessionChangedEvent(
                        id, changeKind, now, deviceId));
                }
                return result;
            });
        }

    /// <summary>
    /// Filter'larda tekrar eden servis/meta çekmeyi tek satıra indirir:
    /// publisher, sunucu saati ve çağıranın deviceId'si (kimliği yoksa null).
    /// </summary>
    private static (PosEventPublisher Publisher, DateTimeOffset Now, Guid? DeviceId) Services(HttpContext http)
    {
        // An anonymous caller maps to Guid.Empty, which is then reported as null so clients never
        // see an empty device id.
        var deviceId = http.User.Identity?.IsAuthenticated == true ? http.User.GetDeviceId() : Guid.Empty;
        return (
            Publisher: http.RequestServices.GetRequiredService<PosEventPublisher>(),
            Now: http.RequestServices.GetRequiredService<TimeProvider>().GetLocalNow(),
            DeviceId: deviceId == Guid.Empty ? null : deviceId);
    }

    /// <summary>
    /// 4xx/5xx veya problem'in döndürdüğü sonuçta yayın yapılmaz —
    /// sahte 'oldu' yayınlamak hatalı UI'a yol açar.
    /// </summary>
    private static bool Succeeded(HttpContext http, object? result)
    {
        // A handler may have set the status directly on the response instead of returning a typed
        // result, so both are checked.
        if (http.Response.StatusCode >= 400)
        {
            return false;
        }
        if (result is IStatusCodeHttpResult status
            && status.StatusCode is { } code
            && code >= 400)
        {
            return false;
        }
        // A ProblemHttpResult counts as failure even when its status code is below 400.
        return result is not ProblemHttpResult;
    }

    private static Guid? RouteId(HttpContext http)
    {
        // A missing "id" route value or one that does not parse as a Guid gives null rather than
        // an error.
        return http.Request.RouteValues.TryGetValue("id", out var raw)
               && Guid.TryParse(raw?.ToString(), out var id)
            ? id
            : null;
    }

    /// <summary>
    /// Sonuç bir IValueHttpResult ise değerinden, değilse sonucun kendisinden
    /// reflection ile 'Id' özelliği okunur.
    /// </summary>
    private static Guid? ResultId(object? result)
    {
        object? value = result is IValueHttpResult vh ? vh.Value : result;
        // Only a property named "Id" of type Guid is accepted; any other type or a missing
        // property yields null.
        return value?.GetType().GetProperty("Id")?.GetValue(value) as Guid?;
    }
}
