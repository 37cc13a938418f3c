/*
 * Data shapes for fiscal reconciliation: a run record holds counts and its item records, each
 * pairing an order total with an optional device total and resolution fields, and a request record
 * carries the input for resolving one item.
 */
namespace Galvotec.Pos.Contracts.Fiscal;
/// <summary>
/// DocumentFailed is the only optional parameter, so callers may leave it out and get null.
/// </summary>
public sealed record FiscalReconciliationItemDto(
    System.Guid Id,
    System.Guid OrderId,
    int OrderNo,
    string? TableName,
    string? SaleKey,
    string? DocumentNo,
    FiscalReconciliationClass Class,
    decimal OrderTotal,
    System.Nullable<decimal> DeviceTotal,
    string? DeviceState,
    string Message,
    bool Resolved,
    string? ResolvedBy,
    System.Nullable<System.DateTimeOffset> ResolvedAt,
    string? ResolutionNote,
    System.Nullable<System.Guid> CancellationId,
    System.Nullable<bool> DocumentFailed = default);
public sealed record FiscalReconciliationRunDto(
    System.Guid Id,
    FiscalReconciliationTrigger Trigger,
    System.DateOnly BusinessDate,
    System.Nullable<System.DateTimeOffset> Since,
    System.DateTimeOffset StartedAt,
    System.Nullable<System.DateTimeOffset> CompletedAt,
    int CheckedCount,
    int OkCount,
    int IssueCount,
    int UnresolvedCount,
    string? RunBy,
    bool Supported,
    string Message,
    System.Collections.Generic.IReadOnlyList<FiscalReconciliationItemDto> Items);
public sealed record ResolveFiscalReconciliationItemRequest
{
    /// <summary>
    /// Validation rejects a note that is missing or shorter than 3 or longer than 200 characters,
    /// and Required also rejects the empty default.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Required]
    [System.ComponentModel.DataAnnotations.StringLength(200, MinimumLength = 3)]
    public string Note { get; init; } = string.Empty;
    public bool CancelInLokmo { get; init; }
}
