/*
 * Binds optional order-list filters from the request and copies them one-to-one into an OrderQuery
 * through ToQuery. Every property is nullable, so a parameter the caller leaves out stays null.
 * This class applies no defaults or validation.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Server.Endpoints;

public sealed class OrderQueryParameters
{
    public OrderStatus? Status { get; set; }
    public OrderType? Type { get; set; }
    public DateOnly? BusinessDate { get; set; }
    public Guid? TableId { get; set; }
    public bool? OpenOnly { get; set; }
    public bool? FiscalRecoveryRequired { get; set; }
    public DateTimeOffset? ClosedAfter { get; set; }
    public int? Page { get; set; }
    public int? PageSize { get; set; }

    /// <summary>
    /// This is a field-for-field copy with no transformation, so paging and filter handling happen
    /// wherever OrderQuery is consumed.
    /// </summary>
    public OrderQuery ToQuery() => new()
    {
        Status = Status,
        Type = Type,
        BusinessDate = BusinessDate,
        TableId = TableId,
        OpenOnly = OpenOnly,
        Page = Page,
        PageSize = PageSize,
        FiscalRecoveryRequired = FiscalRecoveryRequired,
        ClosedAfter = ClosedAfter
    };
}
