using Galvotec.Pos.Contracts.Menu;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>Product photos, downloaded once and kept in memory.</summary>
public interface IProductPhotoCache
{
    System.Windows.Media.ImageSource TryGet(ProductDto product);

    Task<System.Windows.Media.ImageSource> GetAsync(ProductDto product, CancellationToken ct = default);
}
