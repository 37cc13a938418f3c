/*
 * Maps suppliers with length limits, a concurrency token and a non-unique name index.
 */
using Galvotec.Pos.Core.Inventory;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

/// <summary>Tedarikçi — Phone şifreli.</summary>
internal sealed class SupplierConfiguration : IEntityTypeConfiguration<Supplier>
{
    public void Configure(EntityTypeBuilder<Supplier> b)
    {
        b.ToTable("Suppliers");

        b.Property(x => x.Name).HasMaxLength(120).IsRequired();
        b.Property(x => x.TaxNumber).HasMaxLength(11);
        // Phone is configured through the IsEncrypted extension with 200 instead of HasMaxLength.
        // Its column setup comes from that extension.
        b.Property(x => x.Phone).IsEncrypted(200);
        b.Property(x => x.Note).HasMaxLength(300);

        b.Property<byte[]>("RowVersion").IsRowVersion();

        b.HasIndex(x => x.Name);
    }
}
