/*
 * Issues HMAC-SHA256-signed JSON Web Tokens for users and for device sessions, and builds the
 * validation parameters that accept them, so both sides share one key, issuer and audience. The
 * constructor fixes the signing key and the maximum lifetime once. Both token methods stamp issue,
 * not-before and expiry times from the injected TimeProvider and cap any requested lifetime at
 * that maximum. Each token carries a "pv" claim that fingerprints the role's permissions and
 * limits, so it can be compared with the role's current state.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Server.Infrastructure;

namespace Galvotec.Pos.Server.Security;

public sealed class JwtTokenService
{
    public const string Issuer = "galvotec-pos-local";
    public const string Audience = "galvotec-pos-clients";
    private readonly SymmetricSecurityKey _key;
    private readonly TimeSpan _lifetime;
    private readonly TimeProvider _timeProvider;

    public JwtTokenService(KeyStore keys, JwtKeySource keySource, IOptions<SecurityOptions> options, TimeProvider time)
    {
        // An external key is used only when it has at least 32 bytes. A null or shorter key falls
        // back to a 64-byte key that KeyStore creates or reloads under "jwt".
        var keyBytes = keySource.Key is { Length: >= 32 } external ? external : keys.GetOrCreate("jwt", 64);
        _key = new SymmetricSecurityKey(keyBytes) { KeyId = "current" };
        // Configured hours are clamped to 0.25–24. For example, 0 gives 15 minutes and 48 gives 24
        // hours.
        _lifetime = TimeSpan.FromHours(Math.Clamp(options.Value.TokenLifetimeHours, 0.25, 24));
        _timeProvider = time;
    }

    /// <summary>
    /// A fresh instance is built on each read. It accepts only HS256 with one minute of skew, and
    /// its name claim type matches the unique_name claim the Create methods write.
    /// </summary>
    public TokenValidationParameters ValidationParameters => new()
    {
        ValidIssuer = Issuer,
        ValidAudience = Audience,
        IssuerSigningKey = _key,
        ValidateIssuer = true,
        ValidateAudience = true,
        ValidateIssuerSigningKey = true,
        ValidateLifetime = true,
        RequireExpirationTime = true,
        RequireSignedTokens = true,
        ValidAlgorithms = [SecurityAlgorithms.HmacSha256],
        ClockSkew = TimeSpan.FromMinutes(1),
        NameClaimType = JwtRegisteredClaimNames.UniqueName,
        RoleClaimType = ClaimTypes.Role
    };

    public (string Token, DateTimeOffset ExpiresAt) Create(User user, Role role, Guid deviceId, bool pinChangeRequired,
        TimeSpan? lifetime = null, string? licenseScope = null)
    {
        var now = _timeProvider.GetUtcNow();
        // A requested lifetime can only shorten the token. With an 8-hour maximum, 2 hours gives 2
        // hours, while 12 hours or null gives 8 hours.
        var expires = now.Add(lifetime is { } requested && requested < _lifetime ? requested : _lifetime);
        var claims = new List<Claim>
        {
            new(JwtRegisteredClaimNames.Sub, user.Id.ToString()),
            new(JwtRegisteredClaimNames.UniqueName, user.Name),
            new(ClaimTypes.Role, role.Name),
            new(PosClaimTypes.DeviceId, deviceId.ToString()),
            new(PosClaimTypes.SecurityStamp, user.SecurityStamp),
            new(PermissionVersionClaim, PermissionVersion(role)),
            new(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString("N"))
        };
        if (pinChangeRequired)
            claims.Add(new Claim(PosClaimTypes.PinChangeRequired, bool.TrueString));
        if (licenseScope is not null)
            claims.Add(new Claim(PosClaimTypes.LicenseScope, licenseScope));
        // One claim per permission, ordered by numeric enum value so the claim order stays stable.
        claims.AddRange(role.Permissions.OrderBy(p => (int)p).Select(p => new Claim(PosClaimTypes.Permission, p.ToString())));

        var descriptor = new SecurityTokenDescriptor
        {
            Issuer = Issuer,
            Audience = Audience,
            Subject = new ClaimsIdentity(claims),
            IssuedAt = now.UtcDateTime,
            NotBefore = now.UtcDateTime,
            Expires = expires.UtcDateTime,
            SigningCredentials = new SigningCredentials(_key, SecurityAlgorithms.HmacSha256)
        };
        // Turning off default times makes iat, nbf and exp come only from the TimeProvider values
        // set above.
        var handler = new JsonWebTokenHandler { SetDefaultTimesOnTokenCreation = false };
        return (handler.CreateToken(descriptor), expires);
    }

    public (string Token, DateTimeOffset ExpiresAt) CreateDeviceSession(Device device, TimeSpan lifetime)
    {
        var now = _timeProvider.GetUtcNow();
        // The same cap applies, but the lifetime here is required rather than optional.
        var expires = now.Add(lifetime < _lifetime ? lifetime : _lifetime);
        // The device id fills both sub and the device claim. The role, permission version and
        // single KitchenDisplay permission are fixed, and the stamp falls back to
        // DeviceSessionStamp when the device has none.
        var claims = new List<Claim>
        {
            new(JwtRegisteredClaimNames.Sub, device.Id.ToString()),
            new(JwtRegisteredClaimNames.UniqueName, device.Name),
            new(ClaimTypes.Role, DeviceSessionRole),
            new(PosClaimTypes.DeviceId, device.Id.ToString()),
            new(PosClaimTypes.SecurityStamp, device.SessionStamp ?? DeviceSessionStamp),
            new(PermissionVersionClaim, DeviceSessionPermissionVersion),
            new(PosClaimTypes.DeviceSession, bool.TrueString),
            new(PosClaimTypes.Permission, Permission.KitchenDisplay.ToString()),
            new(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString("N"))
        };
        var descriptor = new SecurityTokenDescriptor
        {
            Issuer = Issuer,
            Audience = Audience,
            Subject = new ClaimsIdentity(claims),
            IssuedAt = now.UtcDateTime,
            NotBefore = now.UtcDateTime,
            Expires = expires.UtcDateTime,
            SigningCredentials = new SigningCredentials(_key, SecurityAlgorithms.HmacSha256)
        };
        var handler = new JsonWebTokenHandler { SetDefaultTimesOnTokenCreation = false };
        return (handler.CreateToken(descriptor), expires);
    }

    public const string PermissionVersionClaim = "pv";
    public const string DeviceSessionStamp = "device-session";
    public const string DeviceSessionRole = "DeviceSession";
    public const string DeviceSessionPermissionVersion = "kds-v1";

    public static string PermissionVersion(Role role)
    {
        // Changing the role id, its permission list, its discount limit or its comp limit changes
        // this string and therefore the hash.
        var material = $"{role.Id:N}|{Galvotec.Pos.Core.Security.PermissionNames.ToCsv(role.Permissions)}|{role.MaxDiscountPercent}|{role.DailyCompLimit}";
        // Keeps the first 16 hex characters, which are the first 8 bytes of the SHA-256 digest.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).Substring(0, 16);
    }
}
