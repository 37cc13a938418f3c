namespace Galvotec.Pos.Data.Auditing;

/// <summary>
/// Kaydı yapanın kimliği: PosDbContext her denetim satırına bu değerleri yazar.
/// </summary>
public interface IAuditContext
{
    Guid? UserId { get; }
    string? UserName { get; }
    Guid? DeviceId { get; }
    Guid? ApprovedByUserId { get; }
    string Operation { get; }
}

/// <summary>
/// Used when a context is built without an audit context: no user, no device and an empty
/// operation.
/// </summary>
public sealed class NullAuditContext : IAuditContext
{
    public static readonly NullAuditContext Instance = new();

    private NullAuditContext() { }

    public Guid? UserId => null;
    public string? UserName => null;
    public Guid? DeviceId => null;
    public Guid? ApprovedByUserId => null;
    public string Operation => string.Empty;
}
