/*
 * Stores one audit entry that records who performed which operation on which entity, and links
 * that entry into a hash chain. The constructor leaves Sequence, PreviousHash and Hash empty. Seal
 * fills in the position and the predecessor hash, then computes Hash through AuditChain. Unseal
 * clears those three values so the entry can be sealed again. AuditChainResult is a separate
 * record holding a validity flag, a checked count, an optional broken sequence and a reason.
 */
using System.Security.Cryptography;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Auditing;

/// <summary>Hash zincirindeki tek denetim kaydı.</summary>
public sealed class AuditLog
{
    /// <summary>
    /// Parameterless constructor that sets the required strings to empty instead of leaving them
    /// null.
    /// </summary>
    private AuditLog()
    {
        EntityType = string.Empty;
        EntityId = string.Empty;
        PreviousHash = string.Empty;
        Hash = string.Empty;
    }

    public AuditLog(
        DateTimeOffset timestamp, Guid? userId, string? userName, Guid? deviceId,
        Guid? approvedByUserId,
        string operation, string entityType, string entityId,
        AuditAction action, string changes)
    {
        Timestamp = timestamp;
        UserId = userId;
        UserName = userName;
        DeviceId = deviceId;
        ApprovedByUserId = approvedByUserId;
        Operation = operation;
        EntityType = entityType;
        EntityId = entityId;
        Action = action;
        Changes = changes;
        PreviousHash = string.Empty;
        Hash = string.Empty;
    }

    public long Id { get; private set; }
    /// <summary>Zincir içindeki konum.</summary>
    public long Sequence { get; private set; }
    public DateTimeOffset Timestamp { get; private set; }
    public Guid? UserId { get; private set; }
    public string? UserName { get; private set; }
    public Guid? DeviceId { get; private set; }
    public Guid? ApprovedByUserId { get; private set; }
    public string Operation { get; private set; }
    public string EntityType { get; private set; }
    public string EntityId { get; private set; }
    public AuditAction Action { get; private set; }
    public string Changes { get; private set; }
    public string PreviousHash { get; private set; }
    public string Hash { get; private set; }

    public void Seal(long sequence, string previousHash)
    {
        // A non-empty Hash marks the entry as sealed, so a second Seal throws until Unseal clears
        // Hash.
        if (!string.IsNullOrEmpty(Hash))
        {
            throw new InvalidOperationException("Denetim kaydı zaten mühürlü.");
        }

        Sequence = sequence;
        PreviousHash = previousHash;
        // Sequence and PreviousHash are assigned before ComputeHash receives this record, so the
        // hash computation sees the new values.
        Hash = AuditChain.ComputeHash(this);
    }

    /// <summary>Mührü kaldırır: sıra, önceki hash ve hash değerlerini sıfırlar.</summary>
    public void Unseal()
    {
        // There is no guard here, and clearing Hash is the step that lets Seal run again.
        Sequence = 0;
        PreviousHash = string.Empty;
        Hash = string.Empty;
    }
}

public sealed record AuditChainResult(bool IsValid, long CheckedCount, long? BrokenAtSequence, string? Reason);
