/*
 * Maps the Order entity onto the Orders table for EF Core, setting column sizes and precision,
 * leaving computed members unmapped, adding a shadow row-version token, linking lines and payments
 * one-to-many, and defining indexes. EF Core calls Configure while building the model, before any
 * query or save.
 */
using Galvotec.Pos.Core.Orders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

/// <summary>Galvotec.Pos.Core.Orders.Order -> Orders</summary>
internal sealed class OrderConfiguration : IEntityTypeConfiguration<Order>
{
    public void Configure(EntityTypeBuilder<Order> b)
    {
        // Each HasTrigger tells EF Core the table carries a trigger, so its SQL Server saves avoid
        // the OUTPUT-clause form that triggers reject; the names must match triggers that exist in
        // the database.
        b.ToTable("Orders", t =>
        {
            t.HasTrigger("trg_Orders_NoDelete");
            t.HasTrigger("trg_Orders_ClosedDay");
        });
        b.Property(x => x.Currency).HasMaxLength(3).IsFixedLength().IsRequired();
        b.Property(x => x.TableName).HasMaxLength(30);
        b.Property(x => x.CustomerName).HasMaxLength(100);
        b.Property(x => x.DeliveryAddress).IsEncrypted(1500);
        b.Property(x => x.ChannelName).HasMaxLength(50);
        b.Property(x => x.ExternalReference).HasMaxLength(100);
        b.Property(x => x.Note).HasMaxLength(500);
        b.Property(x => x.WaiterName).HasMaxLength(60).IsRequired();
        b.Property(x => x.DiscountReason).HasMaxLength(200);
        b.Property(x => x.DiscountValue).HasPrecision(18, 2);
        b.Property(x => x.ServiceChargePercent).HasPrecision(5, 2);
        b.Property(x => x.CancelReason).HasMaxLength(200);
        b.Property(x => x.FiscalReceiptNo).HasMaxLength(50);
        b.Property(x => x.FiscalEkuNo).HasMaxLength(40);
        b.Property(x => x.FiscalRecoveryNote).HasMaxLength(500);
        b.Property(x => x.FiscalSaleKey).HasMaxLength(40);
        // A 0 here looks unset to EF Core, so the insert leaves the column to the database
        // default, which is also 0; the false default below behaves the same way.
        b.Property(x => x.FiscalSaleAttempt).HasDefaultValue(0);
        b.Property(x => x.FiscalSaleKeyBase).HasMaxLength(24);
        b.Property(x => x.FiscalSaleSeq).HasDefaultValue(0);
        b.Ignore(x => x.CurrentFiscalSaleKey);
        b.Property(x => x.FiscalDeviceRequired).HasDefaultValue(false);
        b.Ignore(x => x.IsAwaitingFiscalReceipt);
        b.Ignore(x => x.IsBoundToFiscalDevice);
        b.Ignore(x => x.HasPartReceipts);
        b.Ignore(x => x.PendingPartPayment);
        b.Ignore(x => x.HasFiscalShares);
        b.Property(x => x.BuyerTaxId).IsEncrypted(200);
        b.Property(x => x.BuyerName).HasMaxLength(150);
        b.Property(x => x.BuyerTaxOffice).HasMaxLength(60);
        b.Property(x => x.BuyerAddress).IsEncrypted(1500);
        b.Property(x => x.BuyerEmail).IsEncrypted(500);
        b.Property(x => x.DocumentWarning).HasMaxLength(500);
        b.Property(x => x.IsTrialSale);
        b.Property(x => x.CustomerLabelName).HasMaxLength(30);
        // A shadow property with no CLR member: SQL Server changes it on every write, and an
        // update whose stored value no longer matches fails with a concurrency exception instead
        // of overwriting.
        b.Property<byte[]>("RowVersion").IsRowVersion();
        b.Ignore(x => x.Balance);
        b.Ignore(x => x.ActiveLines);
        b.Ignore(x => x.ActivePayments);
        b.Ignore(x => x.IsEditable);
        b.Ignore(x => x.AppliedPromotions);
        b.Ignore(x => x.SuppressedPromotions);
        // Here and for payments below, Restrict stops deletes from cascading, so an order that
        // still has children cannot be removed; field access makes EF fill the collection through
        // its backing field.
        b.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.OrderId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Navigation(x => x.Lines).UsePropertyAccessMode(PropertyAccessMode.Field);
        b.HasMany(x => x.Payments).WithOne().HasForeignKey(x => x.OrderId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Navigation(x => x.Payments).UsePropertyAccessMode(PropertyAccessMode.Field);
        // Order numbers are unique per business date, so number 12 may appear on two dates but not
        // twice on one; a duplicate fails on save.
        b.HasIndex(x => new { x.BusinessDate, x.OrderNo }).IsUnique();
        b.HasIndex(x => new { x.Status, x.BusinessDate });
        b.HasIndex(x => x.TableId).HasFilter("[TableId] IS NOT NULL");
        b.HasIndex(x => x.CustomerId).HasFilter("[CustomerId] IS NOT NULL");
    }
}
