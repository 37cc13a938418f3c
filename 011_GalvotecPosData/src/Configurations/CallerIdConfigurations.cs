/*
 * Maps incoming call records and blocked callers to their tables. Phone numbers go through the
 * encryption converter from IsEncrypted. A separate 64-character PhoneLookupHash column carries
 * the indexes used to find a number.
 */
using Galvotec.Pos.Core.CustomerDisplay;
using Galvotec.Pos.Core.Delivery;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

internal sealed class IncomingCallRecordConfiguration : IEntityTypeConfiguration<IncomingCallRecord>
{
    public void Configure(EntityTypeBuilder<IncomingCallRecord> b)
    {
        b.ToTable("IncomingCalls");

        b.Property(x => x.RawNumber).IsEncrypted(200);
        b.Property(x => x.Phone).IsEncrypted(120);
        b.Property(x => x.PhoneLookupHash).HasMaxLength(64);

        b.HasIndex(x => x.ReceivedAt);
        b.HasIndex(x => new { x.State, x.ReceivedAt });
        // Rows with no hash are left out of this index; lookups by number can use it, and Phone
        // itself has no index.
        b.HasIndex(x => x.PhoneLookupHash).HasFilter("[PhoneLookupHash] IS NOT NULL");
    }
}

internal sealed class BlockedCallerConfiguration : IEntityTypeConfiguration<BlockedCaller>
{
    public void Configure(EntityTypeBuilder<BlockedCaller> b)
    {
        b.ToTable("BlockedCallers");

        b.Property(x => x.Phone).IsEncrypted(120).IsRequired();
        b.Property(x => x.PhoneLookupHash).HasMaxLength(64);
        b.Property(x => x.Reason).HasMaxLength(200);

        // Uniqueness holds only among non-null hashes: two blocked callers cannot share a hash,
        // but any number of rows may have none.
        b.HasIndex(x => x.PhoneLookupHash).IsUnique().HasFilter("[PhoneLookupHash] IS NOT NULL");

        // These two are not mapped, so they are neither written nor loaded.
        b.Ignore(x => x.ReviewBase);
        b.Ignore(x => x.ReviewDueAt);
    }
}
