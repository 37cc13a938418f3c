using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.CustomerDisplay;

/// <summary>
/// Müşteri ekranı ayarı — tek satırlık; <see cref="Entity.Id"/> her zaman <see cref="SingletonId"/>.
/// </summary>
public sealed class CustomerDisplayConfig : Entity
{
    /// <summary>Tek ayar satırının sabit kimliği.</summary>
    public static readonly Guid SingletonId = new("c0d16d15-0000-4000-8000-000000000001");

    private CustomerDisplayConfig() { }

    public CustomerDisplayConfig(int imageSeconds)
    {
        // Every instance gets the fixed id, so saving a second one collides with the existing row
        // instead of adding another.
        Id = SingletonId;
        ImageSeconds = imageSeconds;
    }

    /// <summary>Görsel slaytının ekranda kalma süresi (saniye).</summary>
    public int ImageSeconds { get; private set; }

    /// <summary>
    /// No range check: zero or negative seconds are stored as given.
    /// </summary>
    public void SetImageSeconds(int seconds) => ImageSeconds = seconds;
}
