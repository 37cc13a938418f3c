namespace Galvotec.Pos.Data.Auditing;

/// <summary>
/// The request's audit identity: one per scope, filled by the operation context (or by the
/// service doing the work) and read by PosDbContext for every audit row it writes.
/// </summary>
public sealed class AuditContext : IAuditContext
{
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    public Guid? DeviceId { get; set; }
    public Guid? ApprovedByUserId { get; set; }
    public string Operation { get; set; } = string.Empty;
}
