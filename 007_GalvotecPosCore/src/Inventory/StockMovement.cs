/*
 * Records one signed stock movement and links it into a SHA-256 hash chain. The constructor rounds
 * the amounts. ForDocument, ForOrderLine and WithReason then fill in the links and the reason, and
 * Seal fixes the chain position and the hash. StockChain.ComputeHash builds a canonical text of
 * every field and hashes it. Verify walks movements in order from GenesisHash, checking each
 * sequence number, each link to the previous hash and each stored hash. A movement must get all
 * its fields before Seal, because the hash covers every one of them.
 */
using System.Security.Cryptography;
using System.Text;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Core.Inventory;

/// <summary>Append-only stok hareketi. Miktar imzalıdır (giriş +, çıkış −).</summary>
public sealed class StockMovement : Entity
{
    private StockMovement()
    {
        PreviousHash = string.Empty;
        Hash = string.Empty;
    }

    /// <summary>
    /// Rounds quantity to 4 decimals and unit cost to 6, then works out TotalCost from those
    /// rounded values at 4 decimals. For example, quantity 3 at unit cost 0.333333 gives 0.999999,
    /// which is stored as 1.0000. An undefined type throws validation_failed, and a user name
    /// longer than 60 characters is cut to its first 60.
    /// </summary>
    public StockMovement(StockMovementType type, Guid stockItemId, Guid warehouseId,
        decimal quantity, decimal unitCost, DateTimeOffset occurredAt, DateOnly businessDate,
        Guid? userId, string userName) : this()
    {
        if (!Enum.IsDefined(type)) throw new DomainException("validation_failed");
        Type = type;
        StockItemId = stockItemId;
        WarehouseId = warehouseId;
        Quantity = StockMath.Qty(quantity);
        UnitCost = StockMath.Cost(unitCost);
        TotalCost = StockMath.Value(Quantity * UnitCost);
        OccurredAt = occurredAt;
        BusinessDate = businessDate;
        UserId = userId;
        UserName = userName is null || userName.Length <= 60 ? userName : userName[..60];
    }

    /// <summary>Hash-zincirindeki konum (1'den başlar, tam sayı).</summary>
    public long Sequence { get; private set; }
    public StockMovementType Type { get; private set; }
    public Guid StockItemId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public decimal Quantity { get; private set; }
    /// <summary>Maliyet etkisi olmayan kayıtlarda (satış/zayi) işlem anındaki ortalama maliyet.</summary>
    public decimal UnitCost { get; private set; }
    public decimal TotalCost { get; private set; }
    public DateTimeOffset OccurredAt { get; private set; }
    public DateOnly BusinessDate { get; private set; }
    public Guid? DocumentId { get; private set; }
    public Guid? DocumentLineId { get; private set; }
    public Guid? OrderId { get; private set; }
    public Guid? OrderLineId { get; private set; }
    public Guid? ProductId { get; private set; }
    public bool IsReversal { get; private set; }
    public string? Reason { get; private set; }
    public Guid? UserId { get; private set; }
    public string? UserName { get; private set; }
    /// <summary>
    /// Both hashes stay empty until Seal. OverrideTotalCost treats an empty Hash as meaning the
    /// movement is not sealed yet.
    /// </summary>
    public string PreviousHash { get; private set; }
    public string Hash { get; private set; }

    public StockMovement ForDocument(Guid documentId, Guid? documentLineId)
    {
        DocumentId = documentId;
        DocumentLineId = documentLineId;
        return this;
    }

    public StockMovement ForOrderLine(Guid orderId, Guid orderLineId, Guid productId)
    {
        OrderId = orderId;
        OrderLineId = orderLineId;
        ProductId = productId;
        return this;
    }

    /// <summary>
    /// Reason is cut to 200 characters, and null stays null. Every call also resets IsReversal,
    /// which becomes false unless true is passed.
    /// </summary>
    public StockMovement WithReason(string? reason, bool isReversal = false)
    {
        Reason = reason is null ? null : (reason.Length <= 200 ? reason : reason[..200]);
        IsReversal = isReversal;
        return this;
    }

    /// <summary>Ters kayıt maliyetini daima orijinalin negatifine almak için
    /// (<c>QtyFromBase</c> yuvarlaması maliyeti sapıtabilir). Mühürden önce çağrılır.</summary>
    internal void OverrideTotalCost(decimal totalCost)
    {
        if (!string.IsNullOrEmpty(Hash))
            throw new InvalidOperationException("Stok hareketi mühürlü.");
        TotalCost = StockMath.Value(totalCost);
    }

    /// <summary>Hash zincirinde bağlanır ve mühürlenir.</summary>
    public void Seal(long sequence, string previousHash)
    {
        // Sequence and PreviousHash are set before hashing because ComputeHash includes both of
        // them. Links, reason and cost must already be final at this point, since changing any of
        // them later makes Verify reject this movement.
        Sequence = sequence;
        PreviousHash = previousHash;
        Hash = StockChain.ComputeHash(this);
    }

    /// <summary>
    /// A zero quantity does not count as inbound.
    /// </summary>
    public bool IsInbound => Quantity > 0m;
}

/// <summary>Stok hareketi hash zinciri.</summary>
public static class StockChain
{
    public const string GenesisHash = "STOCK-GENESIS";

    /// <summary>
    /// Joins every stored field with '|' in a fixed order. It uses the invariant culture and fixed
    /// decimal places, so 1.5 and 1.50 produce the same text, and writes empty text for a null
    /// optional field. It returns the SHA-256 of the UTF-8 bytes as 64 uppercase hex characters.
    /// </summary>
    public static string ComputeHash(StockMovement m)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new StringBuilder(256);
        sb.Append(m.Sequence).Append('|')
          .Append(m.PreviousHash).Append('|')
          .Append(m.Id.ToString("N")).Append('|')
          .Append((int)m.Type).Append('|')
          .Append(m.StockItemId.ToString("N")).Append('|')
          .Append(m.WarehouseId.ToString("N")).Append('|')
          .Append(m.Quantity.ToString("0.0000", inv)).Append('|')
          .Append(m.UnitCost.ToString("0.000000", inv)).Append('|')
          .Append(m.TotalCost.ToString("0.0000", inv)).Append('|')
          .Append(m.OccurredAt.UtcTicks).Append('|')
          .Append(m.BusinessDate.DayNumber).Append('|')
          .Append(m.DocumentId?.ToString("N")).Append('|')
          .Append(m.DocumentLineId?.ToString("N")).Append('|')
          .Append(m.OrderId?.ToString("N")).Append('|')
          .Append(m.OrderLineId?.ToString("N")).Append('|')
          .Append(m.ProductId?.ToString("N")).Append('|')
          .Append(m.IsReversal ? 1 : 0).Append('|')
          .Append(m.Reason).Append('|')
          .Append(m.UserId?.ToString("N")).Append('|')
          .Append(m.UserName);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>Sıralı hareketler: (doğru, doğrulanan, hata hareketinin sekansı).</summary>
    /// <returns>Zincir geçerliyse <c>Break = null</c>.</returns>
    public static (bool IsValid, long VerifiedCount, long? Break) Verify(
        IEnumerable<StockMovement> ordered)
    {
        var prev = GenesisHash;
        long expected = 1;
        long verified = 0;
        foreach (var m in ordered)
        {
            // Stops at the first movement whose sequence skips a number, whose link does not match
            // the previous hash, or whose stored hash differs from a fresh one. For example,
            // sequences 1, 2, 4 return (false, 2, 4). An empty input returns (true, 0, null).
            if (m.Sequence != expected || m.PreviousHash != prev || ComputeHash(m) != m.Hash)
                return (false, verified, m.Sequence);
            prev = m.Hash;
            expected++;
            verified++;
        }
        return (true, verified, null);
    }
}
