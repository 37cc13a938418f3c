/*
 * Maps recipes, their lines and modifier stock effects. A recipe is unique per product and
 * portion, owns its lines and takes them with it on delete. Products and stock items that these
 * rows still reference cannot be deleted.
 */
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Menu;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

/// <summary>Porsiyon Formülü — bir ürün+parça için taban reçete.</summary>
internal sealed class RecipeConfiguration : IEntityTypeConfiguration<Recipe>
{
    public void Configure(EntityTypeBuilder<Recipe> b)
    {
        b.ToTable("Recipes");

        // Precision 9,4 allows five integer digits and four decimals, e.g. 12345.6789; a larger
        // value does not fit the column.
        b.Property(x => x.ScaleOfBase).HasPrecision(9, 4);
        b.Property(x => x.Note).HasMaxLength(300);

        b.Property<byte[]>("RowVersion").IsRowVersion();

        // Restrict: deleting a product that still has a recipe fails rather than removing the
        // recipe.
        b.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        b.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.RecipeId).OnDelete(DeleteBehavior.Cascade);
        // EF reads and fills Lines through the backing field rather than through the property.
        b.Navigation(x => x.Lines).UsePropertyAccessMode(PropertyAccessMode.Field);

        // Bir ürün+parça için tek reçete
        b.HasIndex(x => new { x.ProductId, x.PortionId }).IsUnique();
    }
}

/// <summary>Formül satırı.</summary>
internal sealed class RecipeLineConfiguration : IEntityTypeConfiguration<RecipeLine>
{
    public void Configure(EntityTypeBuilder<RecipeLine> b)
    {
        b.ToTable("RecipeLines");

        b.Property(x => x.Quantity).HasPrecision(18, 4);
        // Holds up to 999.99, e.g. a waste percent of 12.50.
        b.Property(x => x.WastePercent).HasPrecision(5, 2);

        b.HasOne<StockItem>().WithMany().HasForeignKey(x => x.StockItemId)
            .OnDelete(DeleteBehavior.Restrict);

        b.HasIndex(x => x.StockItemId);
    }
}

/// <summary>Katkı stok etkisi.</summary>
internal sealed class ModifierStockEffectConfiguration : IEntityTypeConfiguration<ModifierStockEffect>
{
    public void Configure(EntityTypeBuilder<ModifierStockEffect> b)
    {
        b.ToTable("ModifierStockEffects");
        b.Property(x => x.Quantity).HasPrecision(18, 4);

        // Modifier silinince etki de gitsin
        b.HasOne<Modifier>().WithMany().HasForeignKey(x => x.ModifierId)
            .OnDelete(DeleteBehavior.Cascade);
        b.HasOne<StockItem>().WithMany().HasForeignKey(x => x.StockItemId)
            .OnDelete(DeleteBehavior.Restrict);

        // Speeds loading one modifier's effects; not unique, so a modifier may affect several
        // stock items.
        b.HasIndex(x => x.ModifierId);
    }
}
