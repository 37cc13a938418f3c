/*
 * Holds the signed-in user's token, expiry and permission sets in memory. SignIn replaces them
 * wholesale and SignOut clears them, and each raises Changed only after all state is updated.
 * Permission checks read two sets built from the login response: permissions granted directly and
 * permissions flagged for approval.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;

namespace Galvotec.Pos.Desktop.Services;

public interface ISessionContext
{
    CurrentUserDto? User { get; }
    string? AccessToken { get; }
    DateTimeOffset? ExpiresAt { get; }
    bool MustChangePin { get; }
    bool IsAuthenticated { get; }
    bool Has(Permission permission);
    bool NeedsApproval(Permission permission);
    /// <summary>Hesap izni ya da onay üzerinden yapılabilir.</summary>
    bool CanAttempt(Permission permission);
    event EventHandler? Changed;
    void SignIn(LoginResponse response);
    void SignOut();
}

public sealed class SessionContext : ISessionContext
{
    public static readonly IReadOnlySet<Permission> AlwaysApproval = new HashSet<Permission>
    {
        Permission.ManageMenu,
        Permission.ApplyDiscount,
    };

    public CurrentUserDto? User { get; private set; }
    public string? AccessToken { get; private set; }
    public DateTimeOffset? ExpiresAt { get; private set; }
    public bool MustChangePin { get; private set; }
    private HashSet<Permission> _direct = new();
    private HashSet<Permission> _approval = new();

    /// <summary>
    /// A token with no expiry counts as valid indefinitely; otherwise it holds only while ExpiresAt
    /// is later than the current UTC time.
    /// </summary>
    public bool IsAuthenticated =>
        AccessToken is not null && (ExpiresAt is null || ExpiresAt > DateTimeOffset.UtcNow);

    public event EventHandler? Changed;

    public bool Has(Permission permission) => _direct.Contains(permission);

    /// <summary>
    /// True when the permission is not granted directly or is flagged for approval. A permission in
    /// both sets gives Has true and NeedsApproval true; one in neither set gives NeedsApproval true
    /// but CanAttempt false.
    /// </summary>
    public bool NeedsApproval(Permission permission) =>
        !_direct.Contains(permission) || _approval.Contains(permission);

    public bool CanAttempt(Permission permission) =>
        _direct.Contains(permission) || _approval.Contains(permission);

    public void SignIn(LoginResponse response)
    {
        AccessToken = response.AccessToken;
        ExpiresAt = response.ExpiresAt;
        User = response.User;
        MustChangePin = response.MustChangePin;
        // Copies into new sets, so the checks do not depend on the response's collections
        // afterwards.
        _direct = response.User.Permissions.ToHashSet();
        _approval = response.User.ApprovalRequired.ToHashSet();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SignOut()
    {
        AccessToken = null;
        ExpiresAt = null;
        User = null;
        MustChangePin = false;
        // Fresh empty sets leave Has and CanAttempt false for every permission until the next
        // SignIn.
        _direct = new HashSet<Permission>();
        _approval = new HashSet<Permission>();
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
