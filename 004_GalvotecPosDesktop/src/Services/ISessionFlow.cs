using Galvotec.Pos.Contracts.Auth;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>What happens around signing in and out.</summary>
public interface ISessionFlow
{
    Task CompleteLoginAsync(LoginResponse response, bool navigate = true);

    Task SignOutAsync(string? message = null);
}
