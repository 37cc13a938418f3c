using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Server.Integration.Loyalty;

/// <summary>
/// Cloud taraf <c>/api/loyalty/access</c> cevabının POS tarafındaki ayna kaydı.
/// </summary>
public sealed record CloudMember(
    string DisplayName,
    string MaskedPhone,
    decimal Cash,
    decimal Bonus,
    decimal Total,
    decimal Points,
    decimal ApprovalThreshold,
    IReadOnlyList<CloudStampProgress> Stamps,
    int AvailableRewards,
    DateTimeOffset TokenExpiresAt,
    string? LocationName = null,
    string? ProgramModel = null);
