using Galvotec.Pos.Core.Promotions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

/// <summary>Galvotec.Pos.Core.Promotions.Promotion -> Promotions (tables of the Promotions migration).</summary>
internal sealed class PromotionConfiguration : IEntityTypeConfiguration<Promotion>
{
    public void Configure(EntityTypeBuilder<Promotion> b)
    {
        b.ToTable("Promotions");
        b.Property(x => x.Name).HasMaxLength(80).IsRequired();
        b.Property(x => x.DefinitionJson).HasColumnType("nvarchar(max)").IsRequired();
        b.Property(x => x.CreatedByName).HasMaxLength(60).IsRequired();
        b.Property(x => x.UpdatedByName).HasMaxLength(60).IsRequired();
        b.HasIndex(x => x.CentralId);
    }
}

/// <summary>Coupon codes are unique across promotions; a code finds its promotion.</summary>
internal sealed class PromotionCouponConfiguration : IEntityTypeConfiguration<PromotionCoupon>
{
    public void Configure(EntityTypeBuilder<PromotionCoupon> b)
    {
        b.ToTable("PromotionCoupons");
        b.Property(x => x.Code).HasMaxLength(PromotionCoupon.MaxCodeLength).IsRequired();
        b.Property(x => x.BatchLabel).HasMaxLength(60);
        b.Property(x => x.CreatedByName).HasMaxLength(60).IsRequired();
        b.HasIndex(x => x.Code).IsUnique();
        b.HasIndex(x => x.PromotionId);
    }
}

internal sealed class PromotionCouponRedemptionConfiguration : IEntityTypeConfiguration<PromotionCouponRedemption>
{
    public void Configure(EntityTypeBuilder<PromotionCouponRedemption> b)
    {
        b.ToTable("PromotionCouponRedemptions");
        b.Property(x => x.Code).HasMaxLength(PromotionCoupon.MaxCodeLength).IsRequired();
        b.HasIndex(x => x.OrderId);
        b.HasIndex(x => x.CouponId);
    }
}
