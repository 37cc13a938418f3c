using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>Runs an operation that may need a manager's PIN approval.</summary>
public interface IApprovalService
{
    Task<ApprovalResult<T>> RunAsync<T>(Permission permission, string actionText, Func<string?, Task<T>> operation, bool forceApproval = false);
}
