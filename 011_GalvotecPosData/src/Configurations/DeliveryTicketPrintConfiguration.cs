using Galvotec.Pos.Core.Delivery;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

/// <summary>Paket fişi baskı kaydı — sipariş başına bir satır (DeliveryTicketPrints migration'ı).</summary>
internal sealed class DeliveryTicketPrintConfiguration : IEntityTypeConfiguration<DeliveryTicketPrint>
{
    public void Configure(EntityTypeBuilder<DeliveryTicketPrint> b)
    {
        b.HasKey(x => x.OrderId);
        b.HasIndex(x => x.LastPrintedAt);
    }
}
