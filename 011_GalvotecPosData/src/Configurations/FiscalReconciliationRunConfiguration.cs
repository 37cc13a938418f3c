/*
 * Maps reconciliation runs and their items to two tables linked by the item's RunId foreign key. A
 * run reaches its items through the Items collection, which EF fills through its backing field.
 * Items have no navigation back to their run.
 */
using Galvotec.Pos.Core.Orders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

internal sealed class FiscalReconciliationRunConfiguration : IEntityTypeConfiguration<FiscalReconciliationRun>
{
    public void Configure(EntityTypeBuilder<FiscalReconciliationRun> b)
    {
        b.ToTable("FiscalReconciliationRuns");
        b.HasKey(x => x.Id);

        b.Property(x => x.RunByName).HasMaxLength(60).IsRequired();
        b.Property(x => x.Message).HasMaxLength(500);

        // Restrict means deleting a run that still has items is refused, so the items must be
        // removed first.
        b.HasMany(x => x.Items).WithOne().HasForeignKey(x => x.RunId).OnDelete(DeleteBehavior.Restrict);
        b.Navigation(x => x.Items).UsePropertyAccessMode(PropertyAccessMode.Field);

        b.HasIndex(x => x.StartedAt);
    }
}

internal sealed class FiscalReconciliationItemConfiguration : IEntityTypeConfiguration<FiscalReconciliationItem>
{
    public void Configure(EntityTypeBuilder<FiscalReconciliationItem> b)
    {
        b.ToTable("FiscalReconciliationItems");
        b.HasKey(x => x.Id);

        b.Property(x => x.TableName).HasMaxLength(30);
        b.Property(x => x.SaleKey).HasMaxLength(40).IsRequired();
        b.Property(x => x.DocumentNo).HasMaxLength(50);
        b.Property(x => x.DeviceState).HasMaxLength(30);
        b.Property(x => x.Message).HasMaxLength(500);
        b.Property(x => x.ResolvedByName).HasMaxLength(60);
        b.Property(x => x.ResolutionNote).HasMaxLength(200);
        // IsResolved is not mapped and gets no column.
        b.Ignore(x => x.IsResolved);

        b.HasIndex(x => x.OrderId);
    }
}
