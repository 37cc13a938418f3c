/*
 * Maps customer display media and display settings to their tables. Media rows get length limits
 * and an index for listing by kind in sort order, while the settings entity relies on default
 * conventions.
 */
using Galvotec.Pos.Core.CustomerDisplay;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

internal sealed class CustomerDisplayMediaConfiguration : IEntityTypeConfiguration<CustomerDisplayMedia>
{
    public void Configure(EntityTypeBuilder<CustomerDisplayMedia> b)
    {
        b.ToTable("CustomerDisplayMedia");
        b.Property(x => x.FileName).HasMaxLength(80).IsRequired();
        b.Property(x => x.ContentType).HasMaxLength(40).IsRequired();
        b.Property(x => x.StoredName).HasMaxLength(80).IsRequired();
        // Sixty-four non-Unicode characters fit a hex-encoded SHA-256 digest; the column is not
        // marked required.
        b.Property(x => x.Sha256).HasMaxLength(64).IsUnicode(false);
        b.Ignore(x => x.IsLogo);
        b.HasIndex(x => new { x.Kind, x.SortOrder });
    }
}

internal sealed class CustomerDisplayConfigConfiguration : IEntityTypeConfiguration<CustomerDisplayConfig>
{
    public void Configure(EntityTypeBuilder<CustomerDisplayConfig> b)
    {
        b.ToTable("CustomerDisplayConfigs");
    }
}
