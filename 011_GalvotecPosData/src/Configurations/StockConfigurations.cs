/*
 * Maps the stock movement ledger and the per order line stock state. Movements carry a unique
 * Sequence, hash fields and costs. Their indexes serve balance sums per item and warehouse,
 * period-by-type reports and lookups by order line or document.
 */
using Galvotec.Pos.Core.Inventory;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

/// <summary>Stok hareketi — defter, append-only (tetik trg_StockMovements_Immutable).</summary>
internal sealed class StockMovementConfiguration : IEntityTypeConfiguration<StockMovement>
{
    public void Configure(EntityTypeBuilder<StockMovement> b)
    {
        // Declaring the trigger keeps EF Core from emitting the OUTPUT clause on saves, which SQL
        // Server rejects on tables with triggers.
        b.ToTable("StockMovements", t => t.HasTrigger("trg_StockMovements_Immutable"));

        b.Property(x => x.Quantity).HasPrecision(18, 4);
        b.Property(x => x.UnitCost).HasPrecision(18, 6);  // yüksek hassasiyet birim maliyet
        b.Property(x => x.TotalCost).HasPrecision(18, 4);
        b.Property(x => x.Reason).HasMaxLength(200);
        b.Property(x => x.UserName).HasMaxLength(60);
        b.Property(x => x.PreviousHash).HasMaxLength(64).IsRequired();
        // Hash is stored at a fixed 64 characters; PreviousHash has the same maximum but variable
        // length.
        b.Property(x => x.Hash).HasMaxLength(64).IsFixedLength().IsRequired();

        // Not mapped: there is no column, so queries cannot filter on it in the database.
        b.Ignore(x => x.IsInbound);

        b.HasOne<StockItem>().WithMany().HasForeignKey(x => x.StockItemId).OnDelete(DeleteBehavior.Restrict);
        b.HasOne<Warehouse>().WithMany().HasForeignKey(x => x.WarehouseId).OnDelete(DeleteBehavior.Restrict);

        // Unique, so no two movements can share a Sequence value.
        b.HasIndex(x => x.Sequence).IsUnique();
        // Covering index: summing Quantity and TotalCost for one item in one warehouse reads only
        // the index.
        b.HasIndex(x => new { x.StockItemId, x.WarehouseId })
            .IncludeProperties(x => new { x.Quantity, x.TotalCost });
        // Rapor: dönem × tür taraması
        b.HasIndex(x => new { x.BusinessDate, x.Type })
            .IncludeProperties(x => new { x.StockItemId, x.Quantity, x.TotalCost, x.ProductId });
        // Rows with a null OrderLineId are left out, keeping the index small.
        b.HasIndex(x => x.OrderLineId).HasFilter("[OrderLineId] IS NOT NULL");    // bir satırın hareketleri
        b.HasIndex(x => x.DocumentId).HasFilter("[DocumentId] IS NOT NULL");      // bir belgenin hareketleri
    }
}

/// <summary>Fiş satırı stok etkisi önbelleği.</summary>
internal sealed class StockLineStateConfiguration : IEntityTypeConfiguration<StockLineState>
{
    public void Configure(EntityTypeBuilder<StockLineState> b)
    {
        b.ToTable("StockLineStates");
        // Keyed by OrderLineId alone, so a second row for the same line is rejected.
        b.HasKey(x => x.OrderLineId);        // satır başına tek kayıt
        // Three decimals, e.g. 1.250, unlike the four used by movements.
        b.Property(x => x.Quantity).HasPrecision(18, 3);
        b.HasIndex(x => x.OrderId);
    }
}
