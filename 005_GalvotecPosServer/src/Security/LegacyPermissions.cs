using System.Linq;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Server.Security;

/// <summary>
/// Lets the server gain new permissions WITHOUT stranding clients that shipped
/// before them. A pre-upgrade client enumerates permission values to decide what
/// menus to show; an unknown value may fail its parse or arrive in a list the
/// shell can no longer read. So we never send such a value to a client known not
/// to understand it, and we keep it out of that client's edits (round-trip).
///
/// Deliberately one-sided and conservative:
///  1. Into a grant/save: <see cref="KeepUnseen(System.Collections.Generic.IEnumerable{Permission},System.Collections.Generic.IEnumerable{Permission},bool)"/>
///     preserves a legacy client's permissions that it was never shown, so a save
///     from an old Manager cannot silently revoke a permission it cannot see.
///  2. Out of a response for a known-legacy client, <see cref="ForClient(System.Collections.Generic.IReadOnlyList{Permission},bool)"/>
///     removes the unknown value so old parsers never meet it.
/// </summary>
public static class LegacyPermissions
{
        /// <summary>Unknown to a POS client. An INTENDED stranding — operators must not grant it.</summary>
    public static IReadOnlySet<Permission> IntroducedIn111 { get; } = new HashSet<Permission> { Permission.OpenCloseShift };
        /// <summary>
        /// Unknown to clients that predate the fiscal-cancel contract.
        /// </summary>
        public static IReadOnlySet<Permission> IntroducedWithFiscalCancel { get; } = new HashSet<Permission> { Permission.FiscalCancelWithoutReceipt };
        /// <summary>Also KNOWN (deserialisable) to the 1.1.3 POS, but it gates Close-in-debt and 1.1.3 predates
        /// the hint contract, so it must NOT be granted to a legacy role blind.</summary>
        public static IReadOnlySet<Permission> IntroducedWithOwnerCash { get; } = new HashSet<Permission> { Permission.OwnerCash };

        /// <summary>The union of all three groups, hidden from a client without the capability.</summary>
        public static IReadOnlySet<Permission> IntroducedAfter1020 { get; } =
                IntroducedIn111.Concat(IntroducedWithFiscalCancel).Concat(IntroducedWithOwnerCash).ToHashSet();

        /// <summary>Hidden from a capability-aware client that predates the fiscal-cancel contract:
        /// FiscalCancel and OwnerCash. Excludes only OpenCloseShift.</summary>
        static readonly IReadOnlySet<Permission> _introducedWithFiscalCancel = new HashSet<Permission>
        {
                Permission.FiscalCancelWithoutReceipt, Permission.OwnerCash
        };

        /// <summary>
        /// Empty set: every method short-circuits on a zero Count and returns its input unchanged.
        /// </summary>
        static readonly IReadOnlySet<Permission> _hiddenForNone = new HashSet<Permission>();

        /// <summary>A capability-aware client (<paramref name="knowsV111"/>) is still kept off the FiscalCancel and
        /// OwnerCash groups; any other client gets the full restricted set.</summary>
        public static IReadOnlySet<Permission> HiddenFor(bool knowsV111) => knowsV111 ? _introducedWithFiscalCancel : IntroducedAfter1020;

        /// <summary>Version-aware contract gate. A true version keeps the newest contract the binary knows; an unknown
        /// binary has no version, so it receives the conservative ALL-restricted set.</summary>
        public static IReadOnlySet<Permission> HiddenFor(System.Version? clientVersion)
            => clientVersion is null || clientVersion < ClientCapabilities.V111Aware ? IntroducedAfter1020
                : clientVersion < FiscalCancelAware ? _introducedWithFiscalCancel
                : clientVersion < OwnerCashAware ? IntroducedWithOwnerCash
                : _hiddenForNone;

        /// <summary>
        /// Clients at or above this version understand FiscalCancelSubmit; from 1.1.28
        /// OwnerCashOperate is understood as well.
        /// </summary>
        public static readonly System.Version FiscalCancelAware = new(1, 1, 3);
        public static readonly System.Version OwnerCashAware = new(1, 1, 28);

    /// <summary>True when <paramref name="p"/> must be kept off a legacy client.</summary>
    public static bool IsHiddenFromLegacy(Permission p) => IntroducedAfter1020.Contains(p);

    /// <summary>
    /// The permission list safe for a client of the given capability
    /// (<paramref name="knowsV111"/>).
    /// </summary>
    public static IReadOnlyList<Permission> ForClient(IReadOnlyList<Permission> permissions, bool knowsV111)
        => ForClient(permissions, HiddenFor(knowsV111));

    /// <summary>Version-exact overload (see <see cref="HiddenFor(Version?)"/>) — callers that know the client's
    /// version pass the matching <paramref name="hidden"/> set rather than the boolean.</summary>
    public static IReadOnlyList<Permission> ForClient(IReadOnlyList<Permission> permissions, IReadOnlySet<Permission> hidden)
    {
        // When nothing would be removed, the same list instance comes back; the Scrub methods rely
        // on that reference equality to skip copying the record.
        if (hidden.Count == 0 || !permissions.Any(hidden.Contains)) return permissions;
        return permissions.Where(p => !hidden.Contains(p)).ToList();
    }

    /// <summary>
    /// The value to write on save: what the client asked for, plus every permission
    /// it could not see that the role already holds. When nothing is hidden the request
    /// replaces the grant list entirely, so an operator CAN still revoke a new permission.
    /// </summary>
    public static IReadOnlyList<Permission> KeepUnseen(
        IEnumerable<Permission> requested,
        IEnumerable<Permission> current,
        bool knowsV111)
        => KeepUnseen(requested, current, HiddenFor(knowsV111));

    /// <summary>Version-exact overload (see <see cref="HiddenFor(Version?)"/>).</summary>
    public static IReadOnlyList<Permission> KeepUnseen(
        IEnumerable<Permission> requested,
        IEnumerable<Permission> current,
        IReadOnlySet<Permission> hidden)
    {
        // With nothing hidden, the request fully replaces the grant, so an omitted permission is
        // revoked.
        if (hidden.Count == 0) return requested.ToList();

                // A client that cannot see a hidden permission never transmits it, so using its request verbatim
                // would revoke it. Take the hidden bits from `current`; keep the requested values for everything
                // else (so the Revoke toggle actually revokes).
                return requested.Where(p => !hidden.Contains(p))
                                .Concat(current.Where(hidden.Contains))
                                .Distinct().ToList();
    }

    /// <summary>
    /// <see cref="ForClient(IReadOnlyList{Permission},bool)"/> for a whole response,
    /// recursing into the permission settings the role-permission grid enumerates.
    /// </summary>
    public static object ForClient(object value, bool knowsV111) => ForClient(value, HiddenFor(knowsV111));

    /// <summary>Version-exact overload (see <see cref="HiddenFor(Version?)"/>).</summary>
    public static object ForClient(object value, IReadOnlySet<Permission> hidden)
    {
        // An empty hidden set passes every response through unchanged, with no copies made.
        if (hidden.Count == 0) return value;
        return value switch
        {
            LoginResponse r => Scrub(r.User, hidden) is var user && !ReferenceEquals(user, r.User) ? r with { User = user } : r,
            CurrentUserDto u => Scrub(u, hidden),
            RoleDto o => Scrub(o, hidden),
            IEnumerable<RoleDto> roles => roles.Select(r => Scrub(r, hidden)).ToList(),
            IEnumerable<PermissionInfoDto> perms => perms.Where(p => !hidden.Contains(p.Permission)).ToList(),
            SettingsDto s => s with { ApprovalRequiredPermissions = ForClient(s.ApprovalRequiredPermissions, hidden) },
            _ => value
        };
    }

    /// <summary>
    /// Both lists are filtered, and the record is copied only when at least one of them actually
    /// changed.
    /// </summary>
    static CurrentUserDto Scrub(CurrentUserDto d, IReadOnlySet<Permission> hidden)
    {
        var p = ForClient(d.Permissions, hidden);
        var a = ForClient(d.ApprovalRequired, hidden);
        return ReferenceEquals(p, d.Permissions) && ReferenceEquals(a, d.ApprovalRequired)
            ? d : d with { Permissions = p, ApprovalRequired = a };
    }

    /// <summary>
    /// Always returns a copy, even when no permission was removed.
    /// </summary>
    static RoleDto Scrub(RoleDto o, IReadOnlySet<Permission> hidden) =>
        o with { Permissions = ForClient(o.Permissions, hidden) };
}
