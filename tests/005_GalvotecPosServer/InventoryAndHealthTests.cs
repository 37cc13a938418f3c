using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Health;
using Galvotec.Pos.Server.Inventory;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Tests.Server;

/// <summary>Recipe upkeep on the demo data of a server started as <see cref="SqliteStartTests"/> does, and the health probes.</summary>
[Collection(nameof(Galvotec.Pos.Data.Security.FieldEncryption))]
public sealed class InventoryAndHealthTests(SqliteStartTests.Server server) : IClassFixture<SqliteStartTests.Server>
{
    [Fact]
    public async Task Removing_the_only_item_of_a_scaled_portion_recipe_takes_it_out()
    {
        await server.HealthAsync(server.CreateClient());
        Guid recipeId, productId, itemId;
        using (var scope = server.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            var recipe = await db.Recipes.Include(r => r.Lines).FirstAsync(r => r.ScaleOfBase != null);
            var item = await db.StockItems.FirstAsync();
            recipe.SetLines([(item.Id, 0.2m, null, null, 0m)]);
            await db.SaveChangesAsync();
            (recipeId, productId, itemId) = (recipe.Id, recipe.ProductId, item.Id);
        }

        using (var scope = server.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<StockMenuService>().RemoveItemFromRecipeAsync(productId, itemId, CancellationToken.None);
            await scope.ServiceProvider.GetRequiredService<PosDbContext>().SaveChangesAsync();
        }

        using (var scope = server.Services.CreateScope())
        {
            var recipe = await scope.ServiceProvider.GetRequiredService<PosDbContext>().Recipes.Include(r => r.Lines).FirstAsync(r => r.Id == recipeId);
            Assert.Empty(recipe.Lines);
        }
    }

    [Fact]
    public void The_backups_folder_size_counts_the_backup_files()
    {
        var folder = Directory.CreateTempSubdirectory("galvotec-backups-").FullName;
        File.WriteAllBytes(Path.Combine(folder, "pos-20260101.bak"), new byte[4096]);
        Assert.Equal(4096, DiskProbe.FolderBytes(folder));
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void A_bearer_token_in_an_authorization_header_is_masked()
    {
        var masked = PiiMasker.Mask("Authorization: Bearer abc123secret");
        Assert.DoesNotContain("abc123secret", masked);
    }
}
