using System.Net;
using System.Runtime.CompilerServices;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

// The request plumbing every piece shares. The pieces call the same helper under several names
// (Run, RunAsync, Op, Get, ...): each name here forwards to the one implementation, so all
// requests run the same way (offline check, one lock) and all refusals have the same shape.
public sealed partial class DemoPosApi
{
    // ---------- running a request: Run(work, ct) in DemoPosApi.PromotionTemplates.cs ----------
    private Task<T> Run<T>(Func<T> work) => Run(work, default);
    private Task<T> RunAsync<T>(Func<T> work) => Run(work);
    private Task RunAsync(Action work) => Run(work);
    private Task<T> A<T>(Func<T> work) => Run(work);
    private Task<T> Op<T>(Func<T> work) => Run(work);
    private Task<T> Ok<T>(Func<T> work) => Run(work);
    private Task Ok(Action work) => Run(work);
    private Task<T> Get<T>(Func<T> work) => Run(work);
    private Task<T> Unit<T>(Func<T> work) => Run(work);
    private Task<T> Prep<T>(Func<T> work) => Run(work);
    private Task<T> Mutating<T>(Func<T> work) => Run(work);
    private Task<T> Guard<T>(Func<T> work) => Run(work);
    private Task<T> Guarded<T>(Func<T> work) => Run(work);
    private Task<T> InAppAsync<T>(Func<T> work) => Run(work);
    private Task InAppAsync(Action work) => Run(work);
    private Task<T> LockedAsync<T>(Func<T> work) => Run(work);
    private Task<T> WriteAsync<T>(Func<T> work) => Run(work);
    private Task WriteAsync(Action work) => Run(work);

    // ---------- idempotent writes: ApplyIdempotent in DemoPosApi.Fiscal.cs ----------
    private T Idem<T>(IdempotencyToken? idem, Func<T> commit, [CallerMemberName] string scope = "")
        => ApplyIdempotent(idem, scope, commit);
    private T Idem<T>(IdempotencyToken? idem, string scope, Func<T> commit) => ApplyIdempotent(idem, scope, commit);
    private T Idempotent<T>(IdempotencyToken? idem, Func<T> commit, [CallerMemberName] string scope = "")
        => ApplyIdempotent(idem, scope, commit);
    private T Idempotent<T>(IdempotencyToken? idem, string scope, Func<T> commit) => ApplyIdempotent(idem, scope, commit);
    private T IdemGuard<T>(IdempotencyToken? idem, string scope, Func<T> commit) => ApplyIdempotent(idem, scope, commit);

    // ---------- refusals: Err(code, detail, status) in DemoPosApi.LoginAndMenu.cs ----------
    private static ApiException ApiError(string code, string detail, HttpStatusCode status) => Err(code, detail, status);
    private static ApiException Fail(string code, string? detail, HttpStatusCode status) => Err(code, detail, status);
    private static ApiException Error(string code, string detail, HttpStatusCode status) => Err(code, detail, status);
    private static ApiException Problem(string code, string detail, HttpStatusCode status) => Err(code, detail, status);
    private static ApiException Http(string code, string detail, HttpStatusCode status) => Err(code, detail, status);
    private static ApiException Blad(string code, string detail, HttpStatusCode status) => Err(code, detail, status);
    private static ApiException Ex(string code, string detail, HttpStatusCode status) => Err(code, detail, status);
    private static ApiException AdminApiFailure(string code, string detail, HttpStatusCode status) => Err(code, detail, status);
    private static ApiException Api(string code, string detail, HttpStatusCode status) => Err(code, detail, status);
    /// <summary>A refusal with one message stands as both title and detail, as a validation failure unless a status is given.</summary>
    private static ApiException Refusal(string code, string? detail = null, HttpStatusCode httpStatus = HttpStatusCode.UnprocessableEntity)
        => Err(code, detail ?? code, httpStatus);
    internal static ApiException A(string code, string detail, HttpStatusCode status) => Err(code, detail, status);

    // ---------- permissions: GetUser(permission, approvalPin, requireApproval) in DemoPosApi.LoginAndMenu.cs ----------
    // A non-null result is the approving user found by the manager PIN.
    private DemoUser? RequirePermission(Permission permission, string? approvalPin = null, bool requiresApproval = false)
        => GetUser(permission, approvalPin, requiresApproval);

    /// <summary>
    /// The four-argument form: an inventory permission also needs the inventory module, and a
    /// call allowed without a signed-in user passes on a paired device alone.
    /// </summary>
    private DemoUser? RequirePermission(Permission permission, string? approvalPin, bool inventory, bool allowDeviceWithoutUser)
    {
        if (inventory) RequireModule(Galvotec.Pos.Contracts.Licensing.LicensedModule.Inventory);
        if (allowDeviceWithoutUser && _session.AccessToken is null) return null;
        return GetUser(permission, approvalPin);
    }

    /// <summary>Passes when the user holds any one of the permissions.</summary>
    private DemoUser? RequirePermission(params Permission[] anyOf)
    {
        var user = CurrentUser();
        var role = _roles[user.RoleId];
        if (anyOf.Any(role.Permissions.Contains)) return null;
        return GetUser(anyOf[0]);
    }

    private DemoUser? Require(Permission permission, string? approvalPin = null, bool requiresApproval = false)
        => GetUser(permission, approvalPin, requiresApproval);
    private DemoUser? Require(Permission permission, string? approvalPin, bool inventory, bool allowDeviceWithoutUser)
        => RequirePermission(permission, approvalPin, inventory, allowDeviceWithoutUser);
    private DemoUser? Require(params Permission[] anyOf) => RequirePermission(anyOf);
    private DemoUser? RequireAny(params Permission[] anyOf) => RequirePermission(anyOf);
    private DemoUser? Deny(params Permission[] anyOf) => RequirePermission(anyOf);
    private DemoUser? RequirePerm(Permission permission, bool admin = false) => GetUser(permission);
    private DemoUser? NeedPerm(Permission permission) => GetUser(permission);
    private DemoUser? Auth(Permission permission) => GetUser(permission);
    private DemoUser? Check(Permission permission) => GetUser(permission);
    private DemoUser? EnsurePermission(Permission permission, string? approvalPin, bool requiresApproval)
        => GetUser(permission, approvalPin, requiresApproval);
    private DemoUser? A(Permission permission, string? approvalPin = null, bool requiresApproval = false)
        => GetUser(permission, approvalPin, requiresApproval);

    // ---------- the signed-in user: CurrentUser() in DemoPosApi.LoginAndMenu.cs ----------
    private DemoUser Me() => CurrentUser();
    private DemoUser Session() => CurrentUser();
    private DemoUser RequireSession() => CurrentUser();
    private DemoUser RequireUserSession() => CurrentUser();
    private DemoUser RequiredActor() => CurrentUser();
}
