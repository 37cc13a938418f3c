/*
 * Maps stock documents and their lines. A document owns its lines through a backing field, and
 * deleting it cascades to them. Warehouses and stock items that these rows reference are protected
 * by Restrict. Both tables declare database triggers, so EF Core saves them without the OUTPUT
 * clause. The trigger bodies live in the database, not here.
 */
using Galvotec.Pos.Core.Inventory;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

/// <summary>Stok belgesi — silme tetikle denetlenir.</summary>
internal sealed class StockDocumentConfiguration : IEntityTypeConfiguration<StockDocument>
{
    public void Configure(EntityTypeBuilder<StockDocument> b)
    {
        b.ToTable("StockDocuments", t => t.HasTrigger("trg_StockDocuments_NoDelete"));

        b.Property(x => x.CreatedByName).HasMaxLength(60).IsRequired();
        b.Property(x => x.SupplierName).HasMaxLength(120);
        b.Property(x => x.InvoiceNo).HasMaxLength(40);
        b.Property(x => x.CounterpartyBranchCode).HasMaxLength(20);
        b.Property(x => x.ExternalReference).HasMaxLength(60);
        b.Property(x => x.Note).HasMaxLength(500);
        b.Property(x => x.ApprovedByName).HasMaxLength(60);
        b.Property(x => x.ReverseReason).HasMaxLength(200);

        b.Property(x => x.CostTotal).HasPrecision(18, 4);

        // Shadow concurrency token; a save carrying a stale value fails instead of overwriting
        // another change.
        b.Property<byte[]>("RowVersion").IsRowVersion();

        // IsPending and Code are not mapped, have no columns and cannot be used in database-side
        // queries.
        b.Ignore(x => x.IsPending);
        b.Ignore(x => x.Code);

        // Cascade: deleting a document also deletes its lines.
        b.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.DocumentId).OnDelete(DeleteBehavior.Cascade);
        b.Navigation(x => x.Lines).UsePropertyAccessMode(PropertyAccessMode.Field);
        // Restrict: a warehouse that still has documents cannot be deleted.
        b.HasOne<Warehouse>().WithMany().HasForeignKey(x => x.WarehouseId).OnDelete(DeleteBehavior.Restrict);

        // Numbers only need to be unique within a Type; the same No, e.g. 15, may appear under two
        // different types.
        b.HasIndex(x => new { x.Type, x.No }).IsUnique();                       // tür başına eşsiz belge no
        b.HasIndex(x => new { x.BusinessDate, x.Type });
        // Only rows that have a supplier are indexed.
        b.HasIndex(x => x.SupplierId).HasFilter("[SupplierId] IS NOT NULL");     // tedarikçi filtresi
        b.HasIndex(x => x.Status);
    }
}

/// <summary>Stok belgesi satırı — kilit tetiği ile korunur.</summary>
internal sealed class StockDocumentLineConfiguration : IEntityTypeConfiguration<StockDocumentLine>
{
    public void Configure(EntityTypeBuilder<StockDocumentLine> b)
    {
        b.ToTable("StockDocumentLines", t => t.HasTrigger("trg_StockDocumentLines_Locked"));

        b.Property(x => x.StockItemName).HasMaxLength(100).IsRequired();
        b.Property(x => x.UnitLabel).HasMaxLength(30).IsRequired();
        b.Property(x => x.LotNo).HasMaxLength(40);

        b.Property(x => x.EnteredQuantity).HasPrecision(18, 4);
        b.Property(x => x.Quantity).HasPrecision(18, 4);
        b.Property(x => x.UnitPrice).HasPrecision(18, 4);
        b.Property(x => x.VatRate).HasPrecision(5, 2);
        // Six decimals, e.g. 0.123456, so a cost moved between a line and a movement keeps all its
        // digits.
        b.Property(x => x.UnitCost).HasPrecision(18, 6);          // hareketle aynı hassasiyet
        b.Property(x => x.SystemQuantity).HasPrecision(18, 4);
        b.Property(x => x.CountedQuantity).HasPrecision(18, 4);

        // Difference is not mapped, so it has no column and is not stored.
        b.Ignore(x => x.Difference);

        // Restrict: a stock item used on any document line cannot be deleted.
        b.HasOne<StockItem>().WithMany().HasForeignKey(x => x.StockItemId).OnDelete(DeleteBehavior.Restrict);
        b.HasIndex(x => x.StockItemId);
        // Rows without an expiry date are left out of this index.
        b.HasIndex(x => x.ExpiryDate).HasFilter("[ExpiryDate] IS NOT NULL");    // SKT
    }
}
