using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>The loaded menu and the products' availability.</summary>
public interface IMenuService
{
    MenuIndex? Current { get; }

    event EventHandler? MenuUpdated;

    event EventHandler<IReadOnlyCollection<Guid>>? AvailabilityChanged;

    bool IsSoldOut(Guid productId);

    Task LoadFromCacheAsync(CancellationToken ct = default);

    Task<bool> RefreshAsync(CancellationToken ct = default);
}
