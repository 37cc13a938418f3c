/*
 * Guards the server in three ways: it rejects requests from addresses outside a configured set of
 * networks, strips a caller's hidden permissions from outgoing endpoint results, and checks a
 * manager PIN entered on a device. NetworkAccess holds the network list, and
 * NetworkAccessMiddleware checks it before the rest of the pipeline runs. LegacyPermissionFilter
 * runs after the endpoint and rewrites its result. ApprovalService records failed and successful
 * PIN attempts on the device row.
 */
using System.Net;
using System.Net.Sockets;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Security;

public sealed class LegacyPermissionFilter(ClientCapabilities capabilities) : IEndpointFilter
{
    private ClientCapabilities _capabilities = capabilities;
    /// <summary>
    /// Responses that carry a RoleDto, a LoginResponse, a CurrentUserDto or a SettingsDto are
    /// rewritten with the caller's hidden permissions stripped out; any other result is passed
    /// through the same stripping as a plain object.
    /// </summary>
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var result = await next(context);
        // A null result returns before any permission lookup is made.
        if (result is null) return result;

        var hidden = await _capabilities.HiddenPermissionsAsync(context.HttpContext, context.HttpContext.RequestAborted);
        // With nothing hidden, the result is returned unchanged.
        if (hidden.Count == 0) return result;

        // Typed results are rebuilt with the filtered value, so the status code and the Created
        // location survive. The cast keeps the generic type that the response writer sees.
        return result switch
        {
            Ok<RoleDto> ok => TypedResults.Ok((RoleDto)LegacyPermissions.ForClient(ok.Value!, hidden)),
            Created<RoleDto> created => TypedResults.Created(created.Location, (RoleDto)LegacyPermissions.ForClient(created.Value!, hidden)),
            Ok<LoginResponse> ok => TypedResults.Ok((LoginResponse)LegacyPermissions.ForClient(ok.Value!, hidden)),
            Ok<CurrentUserDto> ok => TypedResults.Ok((CurrentUserDto)LegacyPermissions.ForClient(ok.Value!, hidden)),
            Ok<SettingsDto> ok => TypedResults.Ok((SettingsDto)LegacyPermissions.ForClient(ok.Value!, hidden)),
            _ => LegacyPermissions.ForClient(result, hidden),
        };
    }
}
public sealed class NetworkAccess
{
    private static readonly IPNetwork[] DefaultNetworks =
    [
        IPNetwork.Parse(Strings.ip128),
        IPNetwork.Parse(Strings.ip129),
        IPNetwork.Parse(Strings.ip130),
        IPNetwork.Parse(Strings.ip131),
        IPNetwork.Parse(Strings.ip132),
        IPNetwork.Parse(Strings.ip133),
    ];
    private readonly IPNetwork[] _allowedNetworks;
    public NetworkAccess(IEnumerable<string> allowedNetworks)
    {
        // Blank entries are dropped and the rest are trimmed. A malformed entry makes
        // IPNetwork.Parse throw, so construction fails.
        var networks = (allowedNetworks ?? Array.Empty<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => IPNetwork.Parse(s.Trim()))
            .ToArray();
        // If the list is null, empty or all blank, the built-in default networks apply.
        _allowedNetworks = networks.Length > 0 ? networks : DefaultNetworks;
    }

    /// <summary>True when the address lies in one of the default networks.</summary>
    public static bool IsPrivate(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        return DefaultNetworks.Any(n => n.Contains(address));
    }

    /// <summary>A missing or loopback address counts as the local machine.</summary>
    public static bool IsLocalMachine(IPAddress? remote)
    {
        if (remote is null) return true;
        var address = remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote;
        return IPAddress.IsLoopback(address);
    }

    public bool IsAllowed(IPAddress? remote)
    {
        // A missing remote address is allowed, as are loopback addresses after unwrapping.
        if (remote is null) return true;
        if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
        if (IPAddress.IsLoopback(remote)) return true;
        var family = remote.AddressFamily;
        // Address families other than IPv4 and IPv6 are refused outright.
        if (family is not AddressFamily.InterNetwork and not AddressFamily.InterNetworkV6) return false;
        return _allowedNetworks.Any(n => n.Contains(remote));
    }
}
/// <summary>
/// Rejects requests whose remote address is not allowed by <see cref="NetworkAccess"/>
/// by throwing a DomainException.
/// </summary>
public sealed class NetworkAccessMiddleware(RequestDelegate next, NetworkAccess access, ILogger<NetworkAccessMiddleware> logger)
{
    private readonly RequestDelegate _next = next;
    private readonly NetworkAccess _access = access;
    private readonly ILogger<NetworkAccessMiddleware> _logger = logger;

    public async Task InvokeAsync(HttpContext context)
    {
        // The check runs before _next, so a refused request never reaches later middleware or
        // endpoints.
        if (!_access.IsAllowed(context.Connection.RemoteIpAddress))
        {
            _logger.LogWarning(Strings.aeo, context.Connection.RemoteIpAddress);
            throw new DomainException(Strings.tI);
        }
        await _next(context);
    }
}
/// <summary>
/// Verifies a manager PIN entered on a device and returns the approving user. The PIN is 4-8
/// ASCII digits; failed attempts are recorded on the device.
/// </summary>
public sealed class ApprovalService(PosDbContext db, TimeProvider time)
{
    public async Task<Approver> VerifyAsync(string pin, Guid deviceId, CancellationToken ct)
    {
        var now = time.GetUtcNow();
        var device = await db.Devices.FirstOrDefaultAsync(d => d.Id == deviceId && d.IsActive, ct)
                     ?? throw new DomainException(Strings.tl);
        // The device's attempt state is consulted before any PIN work is done.
        device.EnsureCanAttempt(now);

        User? matched = null;
        // A PIN that is the wrong length or has non-digits (for example "123") skips the user
        // lookup and counts as a failure.
        if (pin.Length is >= 4 and <= 8 && pin.All(char.IsAsciiDigit))
        {
            var candidates = await db.Users.Include(u => u.Role)
                .Where(u => u.IsActive).ToListAsync(ct);
            // Active users are loaded first and then filtered in memory, because IsLocked and
            // MatchesPin are methods on the loaded entity. The first unlocked user whose PIN
            // matches wins.
            matched = candidates.FirstOrDefault(u => !u.IsLocked(now) && u.MatchesPin(pin));
        }

        // This covers both cases: no matching user, and a matched user with no role.
        if (matched?.Role is null)
        {
            device.RegisterFailedPin(now);
            db.AddSecurityEvent(Strings.aeP, Strings.yX, device.Id.ToString());
            // The failure and the security event are saved before throwing, so they persist even
            // though the call fails.
            await db.SaveChangesAsync(ct);
            throw new DomainException(Strings.tm);
        }
        // The device is written only when a failure count exists to reset, which saves a round
        // trip otherwise.
        if (device.FailedPinAttempts > 0)
        {
            device.RegisterSuccessfulPin(now);
            await db.SaveChangesAsync(ct);
        }
        return new Approver(matched.Id, matched.Name, matched.Role.Permissions, matched.Role.Limits);
    }
}
