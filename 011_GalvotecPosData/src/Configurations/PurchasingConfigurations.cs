using Galvotec.Pos.Core.Inventory.Forecast;
using Galvotec.Pos.Data.Purchasing;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

// Tables of the PurchaseAssistant migration (PurchaseDrafts, PurchaseDraftLines,
// PurchaseAssistantSettings, StockDailyConsumptions), read and written by the purchasing service.

/// <summary>Mal alım talebi; satırlar taslakla birlikte silinir.</summary>
internal sealed class PurchaseDraftConfiguration : IEntityTypeConfiguration<PurchaseDraft>
{
    public void Configure(EntityTypeBuilder<PurchaseDraft> b)
    {
        b.ToTable("PurchaseDrafts");

        b.Property(x => x.CreatedByName).HasMaxLength(60).IsRequired();
        b.Property(x => x.SupplierName).HasMaxLength(120);
        b.Property(x => x.Note).HasMaxLength(500);

        b.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.DraftId).OnDelete(DeleteBehavior.Cascade);
        // EF writes Lines through the backing field, so the collection stays read-only outside the entity.
        b.Navigation(x => x.Lines).UsePropertyAccessMode(PropertyAccessMode.Field);
    }
}

internal sealed class PurchaseDraftLineConfiguration : IEntityTypeConfiguration<PurchaseDraftLine>
{
    public void Configure(EntityTypeBuilder<PurchaseDraftLine> b)
    {
        b.ToTable("PurchaseDraftLines");

        b.Property(x => x.Reason).HasMaxLength(300);

        // Quantities and the unit price keep StockMath's four decimals, as on stock document lines.
        b.Property(x => x.Quantity).HasPrecision(18, 4);
        b.Property(x => x.StockQuantity).HasPrecision(18, 4);
        b.Property(x => x.SuggestedStockQuantity).HasPrecision(18, 4);
        b.Property(x => x.UnitPrice).HasPrecision(18, 4);
        b.Property(x => x.VatRate).HasPrecision(5, 2);
    }
}

internal sealed class PurchaseAssistantSettingsConfiguration : IEntityTypeConfiguration<PurchaseAssistantSettings>
{
    public void Configure(EntityTypeBuilder<PurchaseAssistantSettings> b)
    {
        b.ToTable("PurchaseAssistantSettings");
        // Up to 500 supplier lead times, more than the 200-character default holds.
        b.Property(x => x.SupplierLeadTimesJson).HasColumnType("nvarchar(max)").IsRequired();
    }
}

/// <summary>Günlük tüketim özeti: ConsumptionSummary'nin MERGE'ü stok kalemi + iş günü başına bir satır yazar.</summary>
internal sealed class StockDailyConsumptionConfiguration : IEntityTypeConfiguration<StockDailyConsumption>
{
    public void Configure(EntityTypeBuilder<StockDailyConsumption> b)
    {
        b.ToTable(ConsumptionSummary.TableName);
        b.HasKey(x => new { x.StockItemId, x.BusinessDate });

        // Sums of stock movement quantities, which are stored at four decimals.
        b.Property(x => x.SaleQuantity).HasPrecision(18, 4);
        b.Property(x => x.CompQuantity).HasPrecision(18, 4);
        b.Property(x => x.WasteQuantity).HasPrecision(18, 4);
        b.Property(x => x.PurchaseQuantity).HasPrecision(18, 4);
        b.Property(x => x.NetQuantity).HasPrecision(18, 4);
    }
}
