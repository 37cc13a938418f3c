using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Galvotec.Pos.Core.Auditing;

/// <summary>Denetim kaydı hash zinciri; boş zincir <see cref="ZeroHash"/>'ten başlar.</summary>
public static class AuditChain
{
    /// <summary>İlk kaydın önceki hash'i (boş tablo).</summary>
    public const string ZeroHash = "GENESIS";

    public static string ComputeHash(AuditLog a)
    {
        // Invariant formats keep the hash identical on every machine; the field order is the hash
        // contract.
        var sb = new StringBuilder(256);
        sb.Append(a.Sequence.ToString(CultureInfo.InvariantCulture)).Append('|')
          .Append(a.PreviousHash).Append('|')
          .Append(a.Timestamp.UtcTicks.ToString(CultureInfo.InvariantCulture)).Append('|')
          .Append(a.UserId?.ToString("N")).Append('|')
          .Append(a.UserName).Append('|')
          .Append(a.DeviceId?.ToString("N")).Append('|')
          .Append(a.ApprovedByUserId?.ToString("N")).Append('|')
          .Append(a.Operation).Append('|')
          .Append(a.EntityType).Append('|')
          .Append(a.EntityId).Append('|')
          .Append((int)a.Action).Append('|')
          .Append(a.Changes);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>
    /// Sequence-sıralı bir dilimi doğrular: ilk kayıt <paramref name="firstSequence"/> numaralı ve
    /// <paramref name="previousHash"/>'e bağlı olmalı; boşluk, yeniden bağlama ya da değişmiş alan
    /// zinciri o kayıtta kırar.
    /// </summary>
    public static AuditChainResult Verify(IEnumerable<AuditLog> ordered, string previousHash, long firstSequence = 1)
    {
        var prev = previousHash;
        var expected = firstSequence;
        long checkedCount = 0;
        foreach (var a in ordered)
        {
            if (a.Sequence != expected)
                return new AuditChainResult(false, checkedCount, a.Sequence, "sequence_gap");
            if (a.PreviousHash != prev)
                return new AuditChainResult(false, checkedCount, a.Sequence, "previous_hash_mismatch");
            if (ComputeHash(a) != a.Hash)
                return new AuditChainResult(false, checkedCount, a.Sequence, "hash_mismatch");
            prev = a.Hash;
            expected++;
            checkedCount++;
        }

        return new AuditChainResult(true, checkedCount, null, null);
    }
}
