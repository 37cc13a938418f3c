/*
 * Maps tax rates: a required name of up to 40 characters and a two-decimal percent.
 */
using Galvotec.Pos.Core.Menu;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

internal sealed class TaxRateConfiguration : IEntityTypeConfiguration<TaxRate>
{
    public void Configure(EntityTypeBuilder<TaxRate> b)
    {
        b.ToTable("TaxRates");
        b.Property(x => x.Name).HasMaxLength(40).IsRequired();
        // Holds up to 999.99, e.g. 18.00.
        b.Property(x => x.RatePercent).HasPrecision(5, 2);
    }
}
