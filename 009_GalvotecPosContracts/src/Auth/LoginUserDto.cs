/*
 * Minimal user record holding an identifier, a name and a role name.
 */
namespace Galvotec.Pos.Contracts.Auth;

public sealed record LoginUserDto(Guid Id, string Name, string RoleName);
