using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Health;

/// <summary>
/// POST /api/v1/support/client-errors — the desktop's best-effort error batch. <c>[AllowAnonymous]</c> and exempt
/// from the license gate, so a crash that fired while the license was expired can still be reported. The
/// device-token check (registered device + secret, throttled per IP) and the per-device budget keep the
/// anonymity from opening a flood door.
/// </summary>
public static class ClientErrorEndpoints
{
    public static void MapClientErrors(this IEndpointRouteBuilder app) =>
        app.MapPost(SupportRoutes.ClientErrors, async (
                HttpContext http, ClientErrorIntake intake, PosDbContext db, IpThrottle throttle,
                CancellationToken ct) =>
            {
                // A declared Content-Length over the cap is rejected before anything else.
                if (http.Request.ContentLength is > 8192)
                    throw new RequestTooLargeException();

                // Authentication runs before the rate check, so an unauthenticated caller can
                // never use up a real device's budget.
                var deviceId = await AuthenticateAsync(http, db, throttle, ct);
                if (!intake.TryAcquire(deviceId))
                    throw new DomainException(ErrorCodes.RateLimited);

                // Reading up to 8193 bytes lets a body with no or a false Content-Length be caught
                // as over 8192 without reading all of it.
                var body = new byte[8192 + 1]; // +1 so "over" is observable
                var read = 0;
                while (read < body.Length)
                {
                    var n = await http.Request.Body.ReadAsync(body.AsMemory(read), ct);
                    // Zero bytes read means the body has ended; the loop also stops once the
                    // buffer is full.
                    if (n == 0) break;
                    read += n;
                }
                if (read > 8192) throw new RequestTooLargeException();

                ClientErrorReportDto? report;
                // Malformed JSON is treated like a missing report, so the caller gets a validation
                // error and not a server error.
                try { report = JsonSerializer.Deserialize<ClientErrorReportDto>(body.AsSpan(0, read), PosJson.Options); }
                catch (JsonException) { report = null; }
                // Null, an empty list or more than 10 entries all fail with the same "errors"
                // validation code.
                if (report?.Errors is not { Count: > 0 and <= 10 })
                    throw new DomainException(ErrorCodes.ValidationFailed, "errors");

                return Results.Ok(new { accepted = intake.Accept(report) });
            })
            .AllowAnonymous()
            .LicenseExempt()
            .WithTags("Health")
            .WithSummary("Masaüstü istemcisi tarafından gönderilen anonim hata raporları (en fazla 10 satır)");

    /// <summary>
    /// Verifies the device id and token headers against the registered device. A failed check counts against
    /// the IP bucket, never the per-device budget the header names.
    /// </summary>
    private static async Task<Guid> AuthenticateAsync(
        HttpContext http, PosDbContext db, IpThrottle throttle, CancellationToken ct)
    {
        var key = IpThrottle.KeyFor(http);
        var ipBucket = LoginLimits.IpBucketPrefix + key;
        // Checked first, so an IP that has failed too often is refused before any header is parsed
        // or the database is queried.
        throttle.EnsureCanAttempt(ipBucket);

        _ = http.Request.Headers.TryGetValue(PosApi.DeviceIdHeader, out var idRaw);
        _ = http.Request.Headers.TryGetValue(PosApi.DeviceSecretHeader, out var token);
        var parsedId = Guid.TryParse(idRaw.ToString(), out var id);
        var declaredToken = token.ToString();
        // The database is only queried for a parsable id and a token of 1 to 256 characters;
        // anything else fails straight away.
        var device = parsedId && declaredToken.Length is > 0 and <= 256
            ? await db.Devices.AsNoTracking().FirstOrDefaultAsync(d => d.Id == id, ct) : null;
        if (device?.VerifySecret(declaredToken) is true)
        {
            throttle.RegisterSuccess(ipBucket);
            return device.Id;
        }

        throttle.RegisterFailure(ipBucket);
        // A security event is written only when the id parsed, because without one there is no
        // device to attach it to.
        if (parsedId)
        {
            db.AddSecurityEvent("device.not_a_member", "device", id.ToString(),
                new { ip = key, reason = "a vouched device credential was required" });
            await db.SaveChangesAsync(ct);
        }
        // A missing device and a wrong token give the same error.
        throw new DomainException(ErrorCodes.DeviceInvalid);
    }
}
