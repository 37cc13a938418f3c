namespace Galvotec.Pos.Contracts.Users;

/// <summary>A user as the management screens list it; IsLocked is judged at the server's time.</summary>
public sealed record UserDto(
    Guid Id,
    string Name,
    Guid RoleId,
    string RoleName,
    bool IsActive,
    bool IsLocked,
    bool MustChangePin,
    DateTimeOffset? LastLoginAt);

/// <summary>A role with its permissions and staff limits; a null limit means no cap.</summary>
public sealed record RoleDto(
    Guid Id,
    string Name,
    bool IsSystem,
    IReadOnlyList<Permission> Permissions,
    decimal? MaxDiscountPercent,
    decimal? DailyCompLimit);

public sealed record CreateUserRequest
{
    public string Name { get; init; } = string.Empty;
    public string Pin { get; init; } = string.Empty;
    public Guid RoleId { get; init; }
}

public sealed record UpdateUserRequest
{
    public string Name { get; init; } = string.Empty;
    public Guid RoleId { get; init; }
    public bool IsActive { get; init; }
}

/// <summary>A null or empty NewPin asks the server for a temporary PIN.</summary>
public sealed record ResetPinRequest
{
    public string? NewPin { get; init; }
}

/// <summary>TemporaryPin is set only when the server generated the PIN.</summary>
public sealed record ResetPinResponse(UserDto User, string? TemporaryPin);
