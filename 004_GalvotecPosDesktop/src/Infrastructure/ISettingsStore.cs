namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>The till's local settings.</summary>
public interface ISettingsStore
{
    ClientSettings Current { get; }

    event EventHandler? Changed;

    Task LoadAsync(CancellationToken ct = default);

    Task SaveAsync(ClientSettings settings, CancellationToken ct = default);
}
