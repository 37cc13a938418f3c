/*
 * Maps order lines and their modifiers onto the OrderLines and OrderLineModifiers tables for EF
 * Core. The time-charge value object is stored inline in the OrderLines row, computed members stay
 * unmapped, and modifiers hang off a line by OrderLineId with no cascading delete.
 */
using Galvotec.Pos.Core.Orders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

/// <summary>Galvotec.Pos.Core.Orders.OrderLine -> OrderLines + OrderLineModifiers</summary>
internal sealed class OrderLineConfiguration : IEntityTypeConfiguration<OrderLine>
{
    public void Configure(EntityTypeBuilder<OrderLine> b)
    {
        b.ToTable("OrderLines", t =>
        {
            t.HasTrigger("trg_OrderLines_NoDelete");
            t.HasTrigger("trg_OrderLines_ClosedDay");
        });
        b.Property(x => x.ProductName).HasMaxLength(100).IsRequired();
        b.Property(x => x.PortionName).HasMaxLength(40);
        b.Property(x => x.TaxRatePercent).HasPrecision(5, 2);
        // Three decimals allow fractional quantities such as 1.250, while the (5, 2) tax rate
        // above holds values up to 999.99.
        b.Property(x => x.Quantity).HasPrecision(18, 3);
        b.Property(x => x.Note).HasMaxLength(200);
        b.Property(x => x.KitchenStation).HasMaxLength(40);
        b.Property(x => x.ExtraStations).HasMaxLength(170);
        b.Property(x => x.AddedByName).HasMaxLength(60).IsRequired();
        b.Property(x => x.CompReason).HasMaxLength(200);
        b.Property(x => x.DiscountReason).HasMaxLength(200);
        b.Property(x => x.DiscountValue).HasPrecision(18, 2);
        b.Property(x => x.VoidReason).HasMaxLength(200);
        b.Property(x => x.VoidedByName).HasMaxLength(60);
        b.Ignore(x => x.IsVoided);
        b.Ignore(x => x.IsSent);
        b.Ignore(x => x.IsSettled);
        b.Ignore(x => x.ModifiersTotal);
        b.Ignore(x => x.IsTimeCharge);
        b.Ignore(x => x.HasOpenTimeCharge);
        // TimeCharge is an owned type, so its members become columns of the OrderLines row itself,
        // renamed with a Time prefix.
        b.OwnsOne(x => x.TimeCharge, t =>
        {
            t.Property(x => x.StartedAt).HasColumnName("TimeStartedAt");
            t.Property(x => x.PausedAt).HasColumnName("TimePausedAt");
            t.Property(x => x.PausedSeconds).HasColumnName("TimePausedSeconds");
            t.Property(x => x.StoppedAt).HasColumnName("TimeStoppedAt");
            t.Property(x => x.UnitMinutes).HasColumnName("TimeUnitMinutes");
            t.Property(x => x.ToleranceMinutes).HasColumnName("TimeToleranceMinutes");
            t.Property(x => x.MinimumUnits).HasColumnName("TimeMinimumUnits");
            t.Property(x => x.AdjustedByUserId).HasColumnName("TimeAdjustedByUserId");
            t.Property(x => x.AdjustReason).HasColumnName("TimeAdjustReason")
                .HasMaxLength(200);
            t.Ignore(x => x.Rule);
            t.Ignore(x => x.State);
            t.Ignore(x => x.IsOpen);
        });
        // Restrict keeps a line delete from removing its modifiers, and field access lets EF fill
        // the collection through its backing field.
        b.HasMany(x => x.Modifiers).WithOne().HasForeignKey(x => x.OrderLineId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Navigation(x => x.Modifiers).UsePropertyAccessMode(PropertyAccessMode.Field);
        b.HasIndex(x => x.OrderId);
        // With Status first, this index serves lookups by status alone or by status and kitchen
        // station together.
        b.HasIndex(x => new { x.Status, x.KitchenStation });
        b.HasIndex(x => x.ProductId);
    }
}

/// <summary>
/// Maps modifiers to their own table, and they join to lines through the OrderLineId foreign key
/// set up in OrderLineConfiguration.
/// </summary>
internal sealed class OrderLineModifierConfiguration
    : IEntityTypeConfiguration<OrderLineModifier>
{
    public void Configure(EntityTypeBuilder<OrderLineModifier> b)
    {
        // As with the other tables, declaring the trigger keeps EF Core from using OUTPUT-clause
        // saves here.
        b.ToTable("OrderLineModifiers", t =>
        {
            t.HasTrigger("trg_OrderLineModifiers_NoDelete");
        });
        b.Property(x => x.Name).HasMaxLength(60).IsRequired();
    }
}
