/*
 * Maps fiscal returns to their table and keeps line and reversal data as required nvarchar(max)
 * JSON text.
 */
using Galvotec.Pos.Core.Orders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

internal sealed class FiscalReturnConfiguration : IEntityTypeConfiguration<FiscalReturn>
{
    public void Configure(EntityTypeBuilder<FiscalReturn> b)
    {
        b.ToTable("FiscalReturns");
        b.HasKey(x => x.Id);

        b.Property(x => x.TableName).HasMaxLength(30);
        b.Property(x => x.SaleKey).HasMaxLength(40).IsRequired();
        b.Property(x => x.ReturnKey).HasMaxLength(40).IsRequired();
        b.Property(x => x.DocumentNo).HasMaxLength(50);
        b.Property(x => x.LinesJson).HasColumnType("nvarchar(max)").IsRequired();
        b.Property(x => x.Reason).HasMaxLength(200).IsRequired();
        b.Property(x => x.RequestedByName).HasMaxLength(60).IsRequired();
        b.Property(x => x.ApprovedByName).HasMaxLength(60);
        b.Property(x => x.ReversalsJson).HasColumnType("nvarchar(max)").IsRequired();
        b.Property(x => x.VerifiedStatus).HasMaxLength(30).IsRequired();

        // Each ReturnKey may appear only once; saving a second return with the same key fails at
        // the database.
        b.HasIndex(x => x.ReturnKey).IsUnique();
        // Serves lookups of returns for one sale within an order; queries on OrderId alone can
        // also use it.
        b.HasIndex(x => new { x.OrderId, x.SaleKey });
        // Uses the same date-then-user index as the cancellation table.
        b.HasIndex(x => new { x.BusinessDate, x.RequestedByUserId });
    }
}
