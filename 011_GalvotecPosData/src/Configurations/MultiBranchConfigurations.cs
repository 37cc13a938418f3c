/*
 * Maps the branch profile, central-to-local menu links and imported menu package records to their
 * tables. Each Configure only shapes the model: lengths, keys, indexes and concurrency. Named
 * triggers are declared to EF Core, not created by it.
 */
using Galvotec.Pos.Core.MultiBranch;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

/// <summary>Tek kayıtlı şube profili.</summary>
internal sealed class BranchProfileConfiguration : IEntityTypeConfiguration<BranchProfile>
{
    public void Configure(EntityTypeBuilder<BranchProfile> b)
    {
        b.ToTable("BranchProfile");

        b.Property(x => x.BranchCode).HasMaxLength(20).IsRequired();
        b.Property(x => x.BranchName).HasMaxLength(100).IsRequired();
        b.Property(x => x.HeadOfficeName).HasMaxLength(100);

        // Shadow concurrency token stamped by the database on each write; saving a row whose token
        // changed since it was read fails instead of overwriting.
        b.Property<byte[]>("RowVersion").IsRowVersion();
    }
}

/// <summary>Merkez ↔ şube eşleme kaydı; paket yeniden gelince güncellenir, çoğalmaz.</summary>
internal sealed class CentralMenuLinkConfiguration : IEntityTypeConfiguration<CentralMenuLink>
{
    public void Configure(EntityTypeBuilder<CentralMenuLink> b)
    {
        b.ToTable("CentralMenuLinks");

        // Composite key: a second link with the same Kind and CentralId cannot be inserted, so a
        // re-sent package must update the existing row.
        b.HasKey(x => new { x.Kind, x.CentralId });
        b.HasIndex(x => new { x.Kind, x.LocalId });
    }
}

/// <summary>İçe alınmış paket kaydı — tetik ile append-only.</summary>
internal sealed class MenuPackageImportConfiguration : IEntityTypeConfiguration<MenuPackageImport>
{
    public void Configure(EntityTypeBuilder<MenuPackageImport> b)
    {
        // Declaring the trigger makes EF Core drop the OUTPUT clause from its save SQL, which SQL
        // Server rejects on tables with triggers.
        b.ToTable("MenuPackageImports", t => t.HasTrigger("trg_MenuPackageImports_Immutable"));

        b.Property(x => x.KeyId).HasMaxLength(40).IsRequired();
        b.Property(x => x.PayloadSha256).HasMaxLength(64).IsFixedLength().IsRequired();
        b.Property(x => x.Summary).HasMaxLength(500);
        b.Property(x => x.ImportedByName).HasMaxLength(60).IsRequired();

        // Unique, so importing the same PackageId twice fails at the database.
        b.HasIndex(x => x.PackageId).IsUnique();
        b.HasIndex(x => x.Version);
    }
}
