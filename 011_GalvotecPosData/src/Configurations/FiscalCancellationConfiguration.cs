/*
 * Maps fiscal cancellations to their table with text limits and a required nvarchar(max)
 * ReversalsJson, indexed for lookups by order and by business date plus requesting user.
 */
using Galvotec.Pos.Core.Orders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

internal sealed class FiscalCancellationConfiguration : IEntityTypeConfiguration<FiscalCancellation>
{
    public void Configure(EntityTypeBuilder<FiscalCancellation> b)
    {
        b.ToTable("FiscalCancellations");
        b.HasKey(x => x.Id);

        b.Property(x => x.TableName).HasMaxLength(30);
        b.Property(x => x.SaleKey).HasMaxLength(40).IsRequired();
        b.Property(x => x.DocumentNo).HasMaxLength(50);
        b.Property(x => x.PaymentSummary).HasMaxLength(200).IsRequired();
        b.Property(x => x.Reason).HasMaxLength(200).IsRequired();
        b.Property(x => x.RequestedByName).HasMaxLength(60).IsRequired();
        b.Property(x => x.ApprovedByName).HasMaxLength(60);
        b.Property(x => x.ReversalsJson).HasColumnType("nvarchar(max)").IsRequired();
        b.Property(x => x.VerifiedStatus).HasMaxLength(30).IsRequired();

        b.HasIndex(x => x.OrderId);
        // BusinessDate leads, so this index also serves filters on the date alone; a filter on the
        // user alone cannot seek on it.
        b.HasIndex(x => new { x.BusinessDate, x.RequestedByUserId });
    }
}
