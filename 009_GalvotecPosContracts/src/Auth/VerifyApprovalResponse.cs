/*
 * Returns the approver's identifier and name together with the permission checked.
 */
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Auth;

public sealed record VerifyApprovalResponse(
    Guid       ApproverId,
    string     ApproverName,
    Permission Permission
);
