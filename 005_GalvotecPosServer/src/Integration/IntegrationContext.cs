using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data.Auditing;

namespace Galvotec.Pos.Server.Integration;

/// <summary>
/// The identities background integrations act under (delivery relay, branch sync, loyalty
/// completion, scheduled backups): the audit stamp of their writes and the operation context
/// of their domain calls. An integration acts for the system, so its context holds every
/// permission.
/// </summary>
public static class IntegrationContext
{
    public static readonly Guid DeliveryUserId = new("00000000-0000-0000-0000-0000000000d1");
    public static readonly Guid BranchUserId = new("00000000-0000-0000-0000-0000000000b1");
    public const string DeliveryUserName = "Paket servis";
    public const string DeliverySource = "delivery";

    /// <summary>Writes the acting identity into the scope's audit context; Guid.Empty stays no user.</summary>
    public static void Stamp(AuditContext audit, Guid userId, string userName, string operation)
    {
        audit.UserId = userId == Guid.Empty ? null : userId;
        audit.UserName = userName;
        audit.DeviceId = null;
        audit.ApprovedByUserId = null;
        audit.Operation = operation;
    }

    /// <summary>The delivery integration's operation context at <paramref name="now"/>.</summary>
    public static OpContext Delivery(DateTimeOffset now) => Create(DeliveryUserId, DeliveryUserName, now);

    /// <summary>A system operation context for <paramref name="userId"/> with every permission.</summary>
    public static OpContext Create(Guid userId, string userName, DateTimeOffset now)
        => new(userId, userName, Enum.GetValues<Permission>(), now);
}
