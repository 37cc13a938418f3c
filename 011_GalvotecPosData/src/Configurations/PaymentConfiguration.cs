/*
 * Maps the Payment entity onto the Payments table for EF Core, setting column sizes and leaving
 * computed members unmapped. It also adds indexes for finding payments by order, fiscal sale key,
 * deposit pre-order, external transaction, cash register session and creation time.
 */
using Galvotec.Pos.Core.Orders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

/// <summary>Galvotec.Pos.Core.Orders.Payment -> Payments</summary>
internal sealed class PaymentConfiguration : IEntityTypeConfiguration<Payment>
{
    public void Configure(EntityTypeBuilder<Payment> b)
    {
        // Declaring the triggers makes EF Core avoid OUTPUT-clause saves on Payments.
        b.ToTable("Payments", t =>
        {
            t.HasTrigger("trg_Payments_NoDelete");
            t.HasTrigger("trg_Payments_ClosedDay");
        });
        b.Property(x => x.Reference).HasMaxLength(100);
        b.Property(x => x.UserName).HasMaxLength(60).IsRequired();
        b.Property(x => x.VoidReason).HasMaxLength(200);
        b.Property(x => x.ExternalTransactionId).HasMaxLength(100);
        b.Property(x => x.FiscalReceiptNo).HasMaxLength(50);
        b.Property(x => x.FiscalEkuNo).HasMaxLength(40);
        b.Property(x => x.CardAuthCode).HasMaxLength(20);
        b.Property(x => x.CardMaskedPan).HasMaxLength(30);
        b.Property(x => x.CardBankName).HasMaxLength(60);
        b.Ignore(x => x.IsCardAuthorized);
        b.Ignore(x => x.IsDeposit);
        b.Property(x => x.FiscalSaleKey).HasMaxLength(40);
        // nvarchar(max) places no length limit on the fiscal share text, unlike the sized columns
        // around it.
        b.Property(x => x.FiscalShare).HasColumnType("nvarchar(max)");
        b.Ignore(x => x.IsPartReceiptPending);
        b.Ignore(x => x.ShareLines);
        // The null filters keep rows without that key out of these indexes, and none of them is
        // unique, so repeated values are allowed.
        b.HasIndex(x => x.FiscalSaleKey).HasFilter("[FiscalSaleKey] IS NOT NULL");
        b.Property(x => x.FiscalSaleNumber).HasMaxLength(40);
        b.HasIndex(x => x.OrderId);
        b.HasIndex(x => x.DepositPreOrderId).HasFilter("[DepositPreOrderId] IS NOT NULL");
        b.HasIndex(x => x.ExternalTransactionId).HasFilter("[ExternalTransactionId] IS NOT NULL");
        b.HasIndex(x => x.CashRegisterSessionId).HasFilter("[CashRegisterSessionId] IS NOT NULL");
        b.HasIndex(x => x.CreatedAt);
    }
}
