namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

/// <summary>
/// Kasaya bağlı ikinci monitörde açılan müşteri ekranı servisi.
/// </summary>
public interface ICustomerDisplayService
{
    /// <summary>
    /// Pencereyi ve yerleşimini geçerli ayarlarla eşler.
    /// </summary>
    Task ApplyAsync();

    /// <summary>
    /// Yalnız medyayı yeniler.
    /// </summary>
    Task RefreshMediaAsync();

    /// <summary>
    /// Müşteri ekranı penceresi açık mı.
    /// </summary>
    bool IsOpen { get; }

    /// <summary>
    /// POS ile müşteri ekranının monitörlerini değiştirir; varsayılan
    /// uygulama hiçbir şey yapmaz ve false döner.
    /// </summary>
    Task<bool> SwapScreensAsync() => Task.FromResult(false);
}
